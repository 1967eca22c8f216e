using System.Reflection;
using weldeLix.Services.AppVersion;

[assembly: Xamarin.Forms.Dependency(typeof(weldeLix.Platform.AppVersionPlatform))]

namespace weldeLix.Platform
{
    /// <summary>
    /// The version (major.minor.build) and build (revision) of the program that runs.
    /// </summary>
    public class AppVersionPlatform : IAppVersion
    {
        private static System.Version Version => (Assembly.GetEntryAssembly() ?? typeof(AppVersionPlatform).Assembly).GetName().Version;

        public string GetVersionNumber()
        {
            return Version.ToString(3);
        }

        public string GetBuildNumber()
        {
            return Version.Revision.ToString();
        }
    }
}
