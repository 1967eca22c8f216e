/*
 * Error details from the server, kept as strings; Code is compared with the token error codes.
 */
namespace weldeLix.Services.WebRequests
{
    public class ServerErrorPackageEmbeded
    {
        public string Code { get; set; }
        public string File { get; set; }
        public string Line { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            return string.Format("[ServerErrorInternal: Code={0}, File={1}, Line={2}, Message={3}]", Code, File, Line, Message);
        }
    }
}
