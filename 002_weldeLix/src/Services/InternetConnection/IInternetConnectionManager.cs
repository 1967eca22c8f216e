namespace weldeLix.Services.InternetConnection
{
    /// <summary>
    /// The platform's view of connectivity.
    /// </summary>
    public interface IInternetConnectionManager
    {
        bool Connected { get; }
        string ConnectionType { get; }
    }
}
