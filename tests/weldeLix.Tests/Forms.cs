using System;
using System.IO;
using System.Reflection;
using System.Reactive.Subjects;
using FormsHost;
using weldeLix.Services.InternetConnection;
using Xamarin.Forms;

namespace weldeLix.Tests
{
    /// <summary>
    /// The phone stand-in, with a fresh data folder for each test.
    /// </summary>
    public static class Forms
    {
        public static Host Start(Func<Application> createApp = null, TextWriter output = null)
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            return Host.Start(createApp ?? (() => new Application { MainPage = new ContentPage() }), output ?? TextWriter.Null);
        }

        /// <summary>
        /// Tells the platform's connectivity a new state, as the phone's system would.
        /// </summary>
        public static void Connectivity(bool connected, string type)
        {
            var platform = (InternetConnectionManagerPlatform)DependencyService.Get<IInternetConnectionManager>();
            var subject = (Subject<(bool, string)>)typeof(InternetConnectionManagerPlatform)
                .GetField("_internetStatusChanged", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(platform);
            subject.OnNext((connected, type));
        }
    }
}
