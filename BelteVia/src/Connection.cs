/*
 * Holds one network's name, hardware address and trusted flag as text.
 */
namespace BelteVia
{
 public class Connection
    {
        public string SSID { get; set; }
        public string BSSID { get; set; }
        public string Trusted { get; set; }
    }
}
