/*
 * Singleton that reads the app version and build number once from the platform IAppVersion service
 * when Instance is first touched; later reads return those cached strings.
 */
using Xamarin.Forms;

namespace weldeLix.Services.AppVersion
{
    public class AppVersionManager
    {
        public static AppVersionManager Instance { get; } = new AppVersionManager();
        public string AppVersion { get; private set; }
        public string AppBuild { get; private set; }

        private AppVersionManager()
        {
            IAppVersion appVersion = DependencyService.Get<IAppVersion>();
            this.AppVersion = appVersion.GetVersionNumber();
            AppBuild = appVersion.GetBuildNumber();
        }
    }
}
