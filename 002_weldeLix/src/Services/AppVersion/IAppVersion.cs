namespace weldeLix.Services.AppVersion
{
    /// <summary>
    /// Interfaz que recoge la versión de la app
    /// </summary>
    public interface IAppVersion
    {
        /// <summary>
        /// Each platform supplies the version and build strings.
        /// </summary>
        string GetVersionNumber();
        string GetBuildNumber();
    }
}
