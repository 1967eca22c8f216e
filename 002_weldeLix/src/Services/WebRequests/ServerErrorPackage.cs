/*
 * Outer JSON wrapper holding the error object under Error.
 */
namespace weldeLix.Services.WebRequests {
    public class ServerErrorPackage
    {
    	public ServerErrorPackageEmbeded Error { get; set; }


    	public override string ToString()
    	{
    		return string.Format("{0}", Error);
    	}
    }
}
