/*
 * Gives a desktop build its file access. App files sit in a folder under the local application
 * data folder, named after the entry assembly. Assets are read from an Assets folder beside the
 * executable. Reads are synchronous and returned as finished tasks.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Plugin.DeviceInfo;
using weldeLix.Services.FileStorage;
using weldeLix.Tools;

[assembly: Xamarin.Forms.Dependency(typeof(weldeLix.Platform.FilePlatform))]

namespace weldeLix.Platform
{
    /// <summary>
    /// Files live in the app's data folder (under XDG_DATA_HOME), assets in the Assets folder
    /// beside the program.
    /// </summary>
    public class FilePlatform : IFileManager
    {
        public Task<string> ReadAsString(string filename)
        {
            return Task.FromResult(File.ReadAllText(GetPlatformFilePath(filename)));
        }

        public string GetPlatformFilePath(string filename)
        {
            return Path.Combine(GetPlatformAbsoluteFilePath(), filename);
        }

        public string GetPlatformAbsoluteFilePath()
        {
            // Falls back to this library's assembly name when there is no entry assembly. The
            // folder is created on every call, which does nothing when it already exists.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                (Assembly.GetEntryAssembly() ?? typeof(FilePlatform).Assembly).GetName().Name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        public string GetPlatformDefaultPassphrase()
        {
            // Derived from the device id through Security.Sha256.
            return Security.Sha256(CrossDeviceInfo.Current.Id);
        }

        public Task<string> ReadFromAssets(string filename)
        {
            return Task.FromResult(File.ReadAllText(GetAssetPath(filename)));
        }

        /// <summary>
        /// Static, so DBPlatform can copy bundled databases from it without an instance.
        /// </summary>
        public static string GetAssetPath(string filename)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", filename);
        }
    }
}
