using System.Threading.Tasks;

namespace weldeLix.Services.FileStorage
{
    /// <summary>
    /// Interfaz de operaciones de ficheros en cada plataforma que luego son implementadas 
    /// </summary>
    public interface IFileManager
    {
        /// <summary>
        /// Platform-specific file operations; filename is resolved through each platform's own
        /// paths.
        /// </summary>
        Task<string> ReadAsString(string filename);
        string GetPlatformFilePath(string filename);
        string GetPlatformAbsoluteFilePath();
        /// <summary>
        /// Returns the passphrase each platform supplies as its default.
        /// </summary>
        string GetPlatformDefaultPassphrase();
        Task<string> ReadFromAssets(string filename);
    }
}
