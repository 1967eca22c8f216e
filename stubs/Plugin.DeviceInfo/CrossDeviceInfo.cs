// Stand-in for the Plugin.DeviceInfo package (not served here): the device is the machine that
// runs the app.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Plugin.DeviceInfo
{
    public static class CrossDeviceInfo
    {
        public static DeviceInfo Current { get; } = new DeviceInfo();
    }

    public class DeviceInfo
    {
        /// <summary>
        /// Stable for this machine and user: a hash of the machine and user names.
        /// </summary>
        public string Id
        {
            get
            {
                using (var sha = SHA256.Create())
                {
                    var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName));
                    return BitConverter.ToString(hash, 0, 16).Replace("-", string.Empty).ToLowerInvariant();
                }
            }
        }

        public string Version => Environment.OSVersion.Version.ToString();

        public string Manufacturer => Environment.OSVersion.Platform.ToString();

        public string Model => Environment.MachineName;
    }
}
