// Stand-in for the ManagedWifi library (namespace NativeWifi), which wraps the Windows WLAN API, a
// device service. These machines have no WLAN service, so opening the client fails as the library
// does without one, and the callers take their wired path. Only the members the client calls exist.
using System.ComponentModel;
using System.Net.NetworkInformation;

namespace NativeWifi
{
    public class WlanClient
    {
        // ERROR_SERVICE_NOT_ACTIVE, what opening a WLAN handle gives when the service is not running.
        private const int ServiceNotActive = 1062;

        public WlanClient()
        {
            throw new Win32Exception(ServiceNotActive, "The WLAN service is not running on this machine.");
        }

        public WlanInterface[] Interfaces
        {
            get { return new WlanInterface[0]; }
        }

        public class WlanInterface
        {
            public Wlan.WlanConnectionAttributes CurrentConnection { get; set; }
        }
    }

    public static class Wlan
    {
        public struct WlanConnectionAttributes
        {
            public WlanAssociationAttributes wlanAssociationAttributes;
        }

        public struct WlanAssociationAttributes
        {
            public Dot11Ssid dot11Ssid;
            public PhysicalAddress Dot11Bssid { get; set; }
        }

        public struct Dot11Ssid
        {
            public uint SSIDLength;
            public byte[] SSID;
        }
    }
}
