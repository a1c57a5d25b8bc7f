/*
 * Runs an endless polling loop that, every three seconds, decides whether the current Wi-Fi access
 * point or wired gateway is on a trusted list, and starts or stops the OpenVPN connection to
 * match. checkNetworkCopy re-subscribes the address-change logger on each pass. It then either
 * hands a wired-only machine to CheckNetwork.runEthernetCheck, or reads each WLAN interface's
 * BSSID and compares it with HelperFunctions.globalTrustedNetworks and the saved Macs setting. The
 * static fields carry state between passes: lastBSSID remembers the previous address so a change
 * can clear HelperFunctions.overrideTrusted, and trusted and unTrustedConnect hold the verdict
 * that gates the VPN calls. runEthernetCheck does the same for a wired gateway read from cgm.txt,
 * and RemoveSpecialCharacters strips separators so addresses written in different formats compare
 * equal.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NativeWifi;

namespace BelteVia
{
    /// <summary>
    /// All state is static, so every caller of these methods reads and writes the same verdict
    /// fields.
    /// </summary>
    public static class CheckNetworkCopy
    {

        /// <summary>
        /// Holds the access point address from PhysicalAddress.ToString, which is uppercase hex
        /// with no separators. The global trusted-list loop overwrites it with its
        /// RemoveSpecialCharacters form.
        /// </summary>
        public static string currentBSSID;
        /// <summary>
        /// Reset to false before each check and set when any list matches; the VPN stop and start
        /// conditions read it.
        /// </summary>
        public static bool trusted;
        /// <summary>
        /// Set by runEthernetCheck to true when tmacs.txt is missing or zero length, false
        /// otherwise.
        /// </summary>
        public static bool empty;
        /// <summary>
        /// Null until the first pass. Both the wireless and the wired path write it, so whichever
        /// path runs next compares against the value the other path left.
        /// </summary>
        public static string lastBSSID = null;
        public static bool wifiEnabled = false;
        /// <summary>
        /// Starts true and is set back to true at the top of each loop pass. A list match, or
        /// overrideTrusted with an unchanged address, clears it, and a VPN start requires it to be
        /// true.
        /// </summary>
        public static bool unTrustedConnect = true;
        public static string currentNetwork = "";
        /// <summary>
        /// Never returns: every iteration ends in a 3000 ms sleep, so the calling thread is blocked
        /// for good.
        /// </summary>
        public static void checkNetworkCopy()
        {
            while (true)
            {
                try
                {
                    NetworkListen();
                    // Reset on every pass, so the wired flag reflects only the latest check.
                    HelperFunctions.ETHERNET = false;
                    wifiEnabled = false;
                    unTrustedConnect = true;
                    // Any Wireless80211 adapter that is up sets wifiEnabled; tunnels and other
                    // virtual adapters do not.
                    foreach (var item in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (item.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                        {
                            if (item.NetworkInterfaceType.ToString() == "Wireless80211")
                            {
                                wifiEnabled = true;
                                Console.WriteLine("WIFI ENABLED IS ON");
                            }
                        }
                    }
                    // A wired-only pass skips the wireless check and polls again after the interval.
                    if (wifiEnabled == false)
                    {
                        // The continue skips the wireless try block and its sleep, so this sleep
                        // keeps the wired-only pass on the same three-second cadence.
                        CheckNetwork.runEthernetCheck();
                        Thread.Sleep(3000);
                        continue;
                    }

                }

                catch (Exception x)
                {
                    // After logging, the pass falls through to the wireless check rather than
                    // restarting the loop.
                    PrivatiseLog.Write("something went wrong with checking networks " + x.ToString());
                }

                try
                {
                    HelperFunctions.ETHERNET = false;

                    // A new WlanClient is created on each pass, so interfaces added or removed
                    // since the last pass are picked up.
                    var wlanClient = new WlanClient();
                    foreach (WlanClient.WlanInterface wlanIface in wlanClient.Interfaces)
                    {
                        Wlan.WlanAssociationAttributes attrs = wlanIface.CurrentConnection.wlanAssociationAttributes;
                        System.Net.NetworkInformation.PhysicalAddress accessPoint = attrs.Dot11Bssid;
                        Wlan.Dot11Ssid ssid = wlanIface.CurrentConnection.wlanAssociationAttributes.dot11Ssid;
                        currentBSSID = accessPoint.ToString();
                        // Example: the first pass sees AABBCCDDEEFF, stores it and, if
                        // overrideTrusted is set, clears unTrustedConnect. A later pass seeing
                        // 112233445566 clears overrideTrusted, so the override does not carry over
                        // to the new access point. Seeing the same value again keeps honouring the
                        // override.
                        if (lastBSSID == null)
                        {
                            lastBSSID = currentBSSID;
                            if (HelperFunctions.overrideTrusted)
                            {
                                unTrustedConnect = false;
                            }
                        }
                        else if (lastBSSID != currentBSSID)
                        {
                            HelperFunctions.overrideTrusted = false;
                        }
                        else if (lastBSSID == currentBSSID)
                        {
                            if (HelperFunctions.overrideTrusted)
                            {
                                unTrustedConnect = false;
                            }
                        }
                        lastBSSID = currentBSSID;

                        // trusted is reset for each interface, but unTrustedConnect is not, so a
                        // match on an earlier interface keeps it false for the later ones in the
                        // same pass.
                        trusted = false;

                        if (HelperFunctions.globalTrustedNetworks != null)
                        {
                            foreach (dynamic item in HelperFunctions.globalTrustedNetworks)
                            {
                                // Both sides are reduced to letters, digits, '.' and '_' and
                                // compared case-insensitively, so a stored "aa-bb-cc-dd-ee-ff"
                                // matches AABBCCDDEEFF. Entries whose adapter is "ethernet" are
                                // skipped here. The members are bound at run time through dynamic,
                                // so an entry without them throws, and the outer catch handles it.
                                string bssid = CheckNetwork.RemoveSpecialCharacters(item.bssid.ToString());
                                currentBSSID = CheckNetwork.RemoveSpecialCharacters(currentBSSID);
                                if (item.adapter.ToString() != "ethernet")
                                {
                                    if (currentBSSID.ToLower() == bssid.ToLower())
                                    {
                                        trusted = true;
                                        unTrustedConnect = false;
                                    }
                                }
                            }
                        }

                        // Each entry is split on ',' and its second field is compared exactly,
                        // with no normalising or case folding. An entry without a comma is
                        // skipped.
                        if (Properties.Settings.Default.Macs != null)
                        {
                            foreach (var item in Properties.Settings.Default.Macs)
                            {
                                string[] networkMac = item.Split(',');
                                if (networkMac.Length < 2)
                                {
                                    continue;
                                }

                                // Because the access point address has no separators and is
                                // uppercase, the stored second field must be written the same way,
                                // as in "Home,AABBCCDDEEFF", to match.
                                if (currentBSSID == networkMac[1])
                                {
                                    trusted = true;
                                    unTrustedConnect = false;
                                }

                            }
                        }

                        // Stops the tunnel only when this network matched a list and no override
                        // is active. VpnOn is cleared here as well, so the next pass does not try
                        // to stop it again.
                        if (trusted == true && !HelperFunctions.overrideTrusted && OpenVPNController.VpnOn)
                        {
                            HelperFunctions._notifyIcon.ShowBalloonTip(5000, "Trusted Network Found", "This network is trusted. Privatise will stop encrypting your connection.", ToolTipIcon.Info);
                            OpenVPNController.stopOpenVPN(false, false);
                            OpenVPNController.VpnOn = false;
                        }
                        if (ServerList.bestServer != null)
                        {
                            // Starting needs a chosen server and every one of these conditions.
                            // For example, with overrideTrusted set, an unlisted network never
                            // starts the tunnel, and a start already in progress is not repeated.
                            if (trusted == false && !HelperFunctions.overrideTrusted && !OpenVPNController.startingOpenVPN && !OpenVPNController.VpnOn && unTrustedConnect)
                            {
                                PrivatiseLog.Write("untrusted: " + currentBSSID);
                                PrivatiseLog.Write("untrusted: " + lastBSSID);
                                HelperFunctions._notifyIcon.ShowBalloonTip(5000, "Untrusted Network Found", "This network is untrusted. Activating Privatise and encrypting your Internet traffic.", ToolTipIcon.Info);
                                OpenVPNController.startOpenVPN(ServerList.bestServer.hostname, false, false, false);
                            }
                        }
                    }
                }
                catch (Exception x)
                {
                    // Any failure in the wireless pass comes here and is logged; the wired check
                    // runs only if querying the WLAN interfaces throws again.
                    PrivatiseLog.Write("something went wrong with the wireless check " + x.ToString());
                    try
                    {
                        var wlanClient = new WlanClient();
                        Collection<string> visibleNetworks = new Collection<string>();
                        foreach (WlanClient.WlanInterface wlanIface in wlanClient.Interfaces)
                        {
                            Wlan.Dot11Ssid ssid = wlanIface.CurrentConnection.wlanAssociationAttributes.dot11Ssid;

                            // Only the first SSIDLength bytes of the SSID buffer are decoded as
                            // ASCII.
                            visibleNetworks.Add(new String(Encoding.ASCII.GetChars(ssid.SSID, 0, (int)ssid.SSIDLength)));
                        }
                    }
                    catch
                    {
                        CheckNetwork.runEthernetCheck();
                    }
                }
                // Paces the wireless passes, and the passes where the first block threw, at three
                // seconds.
                Thread.Sleep(3000);
            }
        }


        public static void NetworkListen()
        {

            // Removed first so each pass leaves exactly one handler subscribed.
            NetworkChange.NetworkAddressChanged -= new NetworkAddressChangedEventHandler(AddressChangedCallback);
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(AddressChangedCallback);
            Console.WriteLine("Listening for address changes.");
        }

        /// <summary>
        /// Only writes each adapter's name and status to the console. It changes no fields, so the
        /// next poll still makes the trust decision.
        /// </summary>
        public static void AddressChangedCallback(object sender, EventArgs e)
        {
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in adapters)
            {
                Console.WriteLine("   {0} is {1}", adapter.Name, adapter.OperationalStatus);
            }
        }






        /// <summary>
        /// Runs only when HelperFunctions.internetOn is set. The wired network is identified by the
        /// text of cgm.txt and matched against tmacs.txt and the global "ethernet" entries; any
        /// exception ends the check and is logged.
        /// </summary>
        public static void runEthernetCheck()
        {
            // These are reset before the internetOn test, so without internet the method leaves
            // both flags false and does nothing more.
            trusted = false;
            HelperFunctions.ETHERNET = false;
            if (HelperFunctions.internetOn)
            {
                HelperFunctions.ETHERNET = true;
                Console.WriteLine("ETHERNET*****: " + HelperFunctions.ETHERNET.ToString());
                try
                {
                    // The custom command is sent only once the service is Running; otherwise it
                    // waits up to 30 seconds for Stopped, starts it with argArray and waits for
                    // Running. A service that is already starting is only waited on.
                    if (OpenVPNController.ip6Controller.Status == ServiceControllerStatus.Running)
                    {
                        OpenVPNController.ip6Controller.ExecuteCommand(132);
                    }
                    else
                    {
                        if (OpenVPNController.ip6Controller.Status != ServiceControllerStatus.StartPending)
                        {
                            // WaitForStatus with a timeout throws
                            // System.ServiceProcess.TimeoutException if the service has not
                            // stopped in 30 seconds; the catch below logs it and ends the check.
                            OpenVPNController.ip6Controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                            OpenVPNController.ip6Controller.Start(OpenVPNController.argArray);
                        }
                        // With no timeout given, this waits until the service reports Running,
                        // however long that takes.
                        OpenVPNController.ip6Controller.WaitForStatus(ServiceControllerStatus.Running);
                        OpenVPNController.ip6Controller.ExecuteCommand(132);

                    }
                    // Read after the command is sent. A missing file throws FileNotFoundException,
                    // which ends the check through the catch below.
                    String gatewayMac = File.ReadAllText(HelperFunctions.PrivatiseAppDirectory + "\\cgm.txt");
                    // Only '-' is removed: "AA-BB-CC-DD-EE-FF" becomes "AABBCCDDEEFF". Case, other
                    // separators and any line break in the file are kept.
                    string bssids = gatewayMac.Replace("-", string.Empty);
                    Console.WriteLine("TEXT!!" + bssids);
                    Console.WriteLine("lastbssid: " + lastBSSID);
                    Console.WriteLine("HelperFunctions.overrideTrusted: " + HelperFunctions.overrideTrusted.ToString());

                    // As on the wireless path, a changed value clears overrideTrusted, and the
                    // value is recorded for the next pass.
                    if (lastBSSID == null || lastBSSID == "")
                    {
                        lastBSSID = bssids;
                        if (HelperFunctions.overrideTrusted)
                        {
                            unTrustedConnect = false;
                        }
                    }
                    else if (lastBSSID == bssids)
                    {
                        if (String.Equals(bssids, lastBSSID))
                        {
                            if (HelperFunctions.overrideTrusted)
                            {
                                unTrustedConnect = false;
                                Console.WriteLine(unTrustedConnect.ToString() + " UTConnect");
                            }
                        }
                    }
                    else
                    {
                        HelperFunctions.overrideTrusted = false;
                    }
                    lastBSSID = bssids;

                    Console.WriteLine("HelperFunctions.overrideTrusted: " + HelperFunctions.overrideTrusted.ToString());

                    // tmacs.txt is optional: without it only the global ethernet entries can mark
                    // the gateway as trusted.
                    if (File.Exists(HelperFunctions.PrivatiseAppDirectory + "\\tmacs.txt"))
                    {
                        FileInfo fi = new FileInfo(HelperFunctions.PrivatiseAppDirectory + "\\tmacs.txt");
                        if (fi.Length == 0)
                        {
                            empty = true;
                            Console.WriteLine("utconnect:" + unTrustedConnect.ToString());
                        }
                        else
                        {
                            empty = false;
                        }


                        // Without this guard an empty cgm.txt would count as trusted, because
                        // Contains("") is true for any text.
                        if (bssids.Length > 0)
                        {
                            // This is a substring search over the whole file, so "AABBCCDDEEFF"
                            // matches a file holding "Office AABBCCDDEEFF" on some line, or any
                            // longer run of text that contains it.
                            if (File.ReadAllText(HelperFunctions.PrivatiseAppDirectory + "\\tmacs.txt").Contains(bssids))
                            {

                                trusted = true;
                                unTrustedConnect = false;

                                PrivatiseLog.Write("TRUSTED NETWORK: " + bssids);

                            }
                        }

                    }
                    else
                    {
                        empty = true;
                    }


                    if (HelperFunctions.globalTrustedNetworks != null)
                    {
                        foreach (dynamic item in HelperFunctions.globalTrustedNetworks)
                        {
                            if (item.adapter.ToString() == "ethernet")
                            {
                                // Unlike the wireless path, this comparison is exact and
                                // case-sensitive, with no RemoveSpecialCharacters step, so a
                                // global entry stored as "aa-bb-cc-dd-ee-ff" does not match.
                                if (bssids == item.bssid.ToString())
                                {
                                    Console.WriteLine("trusted checknetwork " + item.bssid.ToString());
                                    Console.WriteLine("trusted  current checknetwork " + bssids);
                                    PrivatiseLog.Write("TRUSTED NETWORK FOUND: Current BSSID:" + bssids + " Global BSSID:" + item.bssid.ToString());
                                    trusted = true;
                                    unTrustedConnect = false;
                                }
                            }
                        }
                    }

                    // Uses the same stop rule as the wireless path: the network matched a list, no
                    // override is active and the tunnel is on.
                    if (trusted == true && !HelperFunctions.overrideTrusted && OpenVPNController.VpnOn)
                    {
                        HelperFunctions._notifyIcon.ShowBalloonTip(5000, "Trusted Network Found", "This network is trusted. Privatise will stop encrypting your connection.", ToolTipIcon.Info);
                        OpenVPNController.stopOpenVPN(false, false);
                        OpenVPNController.VpnOn = false;
                    }
                    if (ServerList.bestServer != null)
                    {
                        // Uses the same start rule as the wireless path, including the
                        // unTrustedConnect flag that the override handling above may have cleared.
                        if (trusted == false && !HelperFunctions.overrideTrusted && !OpenVPNController.startingOpenVPN && !OpenVPNController.VpnOn && unTrustedConnect)
                        {
                            PrivatiseLog.Write("untrusted ethernet: " + currentBSSID);
                            PrivatiseLog.Write("untrusted ethernet: " + lastBSSID);
                            HelperFunctions._notifyIcon.ShowBalloonTip(5000, "Untrusted Network Found", "This network is untrusted. Activating Privatise and encrypting your Internet traffic.", ToolTipIcon.Info);
                            OpenVPNController.startOpenVPN(ServerList.bestServer.hostname, false, false, false);
                        }
                    }

                }
                catch (Exception x)
                {
                    // Any failure, from the service calls, file reads or dynamic members, ends
                    // this check. trusted keeps whatever value it had reached when the failure
                    // happened.
                    PrivatiseLog.Write("something went wrong with the ethernet check " + x.ToString());
                }
            }

        }

        /// <summary>
        /// Keeps only ASCII letters, digits, '.' and '_', in order. "aa:bb-cc" gives "aabbcc",
        /// accented letters are dropped, and an empty string returns "". It is an extension method,
        /// so it can be called on a null string, and foreach then throws NullReferenceException.
        /// </summary>
        public static string RemoveSpecialCharacters(this string str)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in str)
            {
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '.' || c == '_')
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
