/*
 * Keeps the inherited connection state current from the machine's network interfaces. It reads
 * them once on construction and again on every address or availability change. Each change then
 * publishes the connected flag and type through the inherited subject.
 */
using System.Linq;
using System.Net.NetworkInformation;
using weldeLix.Services.InternetConnection;

[assembly: Xamarin.Forms.Dependency(typeof(weldeLix.Platform.InternetConnectionPlatform))]

namespace weldeLix.Platform
{
    /// <summary>
    /// Connectivity read from the machine's network interfaces; the loopback counts, since the
    /// servers an app talks to here run on this machine.
    /// </summary>
    public class InternetConnectionPlatform : InternetConnectionManagerPlatform
    {
        public InternetConnectionPlatform()
        {
            Read();
            NetworkChange.NetworkAddressChanged += (sender, e) => Changed();
            NetworkChange.NetworkAvailabilityChanged += (sender, e) => Changed();
        }

        private void Changed()
        {
            Read();
            _internetStatusChanged.OnNext((Connected, ConnectionType));
        }

        private void Read()
        {
            // Interfaces that are up sort before loopback, so the type names a real adapter when
            // one is up. With only loopback, the machine still reports connected with type
            // Loopback.
            var up = NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.OperationalStatus == OperationalStatus.Up || i.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                .OrderBy(i => i.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                .FirstOrDefault();
            Connected = up != null;
            ConnectionType = up?.NetworkInterfaceType.ToString();
        }
    }
}
