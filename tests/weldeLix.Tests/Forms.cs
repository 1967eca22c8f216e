using System;
using System.IO;
using FormsHost;
using Xamarin.Forms;

namespace weldeLix.Tests
{
    /// <summary>
    /// The phone stand-in with an empty app, and a fresh data folder for each test.
    /// </summary>
    public static class Forms
    {
        public static Host Start(Page page = null)
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            return Host.Start(() => new Application { MainPage = page ?? new ContentPage() }, TextWriter.Null);
        }
    }
}
