using System;
using System.IO;
using FormsHost;

namespace Game5S.Tests
{
    /// <summary>
    /// Game5S started on the phone stand-in with a fresh data folder, as a player opens it.
    /// </summary>
    public class Phone
    {
        public Phone(string dataFolder = null)
        {
            DataFolder = dataFolder ?? Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
            Host = Host.Start(() => new App(), Output);
        }

        public string DataFolder { get; }

        public StringWriter Output { get; } = new StringWriter();

        public Host Host { get; }

        public void Do(params string[] commands) => Host.Do(commands);

        public string Screen()
        {
            Output.GetStringBuilder().Clear();
            Host.Do("show");
            return Output.ToString();
        }
    }
}
