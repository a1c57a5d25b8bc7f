/*
 * Decides whether the current network is trusted and starts or stops the OpenVPN tunnel to match.
 * checkNetworks first tries the configured IP ranges. When trust checking is on, it then looks for
 * an up Wi-Fi adapter: with one, it compares each wireless interface's BSSID against the global
 * trusted networks and the saved Macs setting; without one, it hands off to runEthernetCheck,
 * which uses an identifier read from cgm.txt. Both paths share the static fields here and state in
 * HelperFunctions, notably lastBSSID, overrideTrusted and unTrustedConnect, so a change of network
 * between calls clears a user override. A trusted match stops a running tunnel, and only the Wi-Fi
 * path can start it.
 */
using static BelteVia.HelperFunctions;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Collections.ObjectModel;
using NativeWifi;
using System.IO;
using System.ServiceProcess;
using System.Text;

namespace BelteVia
{
    public static class CheckNetwork
    {
        /// <summary>
        /// Identifier of the network seen on the previous check: a Wi-Fi BSSID from checkNetworks
        /// or the hyphen-stripped cgm.txt value from runEthernetCheck, so switching between the two
        /// paths counts as a change of network.
        /// </summary>
        public static String lastBSSID = null;
        public static String currentBSSID = null;
        public static bool wifiEnabled = false;
        /// <summary>
        /// Starts true, so the first untrusted Wi-Fi network can start the tunnel. Any trusted
        /// match or a kept override sets it false, and a change of network identifier sets it true
        /// again.
        /// </summary>
        public static bool unTrustedConnect = true;
        public static bool trusted = false;
        static public string currentNetwork = "";
        /// <summary>
        /// Set by runEthernetCheck: true when tmacs.txt is missing or zero bytes long, false
        /// otherwise.
        /// </summary>
        public static bool empty = false;

        public static void checkNetworks()
        {

                try
                {
                    // Reset first so that trust found on an earlier call cannot carry over when
                    // this call returns early.
                    trusted = false;
                    if (ipTrustedPresent)
                    {
                        currentIP = null;
                        checkCurrentIP();
                    // currentIP was cleared above, so this loop spins until checkCurrentIP (or
                    // other code) stores an address; it has no timeout or sleep, and the call
                    // waits for as long as that takes.
                    while (currentIP == null){

                    }
                    Console.WriteLine("ip trusted networks present");

                        foreach (var b in jsonIPs)
                        {

                            String startip = b["startip"].ToString();
                            String endip = b["endip"].ToString();
                            string ip = currentIP;
                            uint startipint = ConvertFromIpAddressToInteger(startip);
                            uint endipint = ConvertFromIpAddressToInteger(endip);
                            uint ipint = ConvertFromIpAddressToInteger(ip);
                            Console.WriteLine(b["startip"].ToString());
                            Console.WriteLine(b["endip"].ToString());
                            // The range test uses >= and <= on the converted values, so both ends
                            // are inclusive: with startipint 100 and endipint 200, 200 matches and
                            // 201 does not.
                            if (ipint >= startipint && ipint <= endipint)
                            {
                                trusted = true;

                                // The tunnel is stopped only when it is up and the user has not
                                // overridden trust, and VpnOn is cleared straight after the stop
                                // call.
                                if (trusted == true && !overrideTrusted && OpenVPNController.VpnOn == true)
                                {
                                    Console.WriteLine("trusted is true");
                                    _notifyIcon.ShowBalloonTip(5000, "Trusted Network Found", "This network is trusted. Privatise will stop encrypting your connection.", System.Windows.Forms.ToolTipIcon.Info);
                                    OpenVPNController.stopOpenVPN(false, false);
                                    OpenVPNController.VpnOn = false;
                                }
                                Console.WriteLine("ip here");
                                // An address inside any range ends the whole check here, so the
                                // Wi-Fi and ethernet checks are skipped; with no matching range,
                                // control falls through to the checks below.
                                return;
                            }
                        }
                    }
                    

                // With trust checking off, only the IP-range check above ever runs.
                if(checkTrusted == false)
                {
                    Console.WriteLine("check trusted not active");
                    return;
                }
                // Both flags are cleared before scanning, so an adapter that has gone down since
                // an earlier call is not still counted.
                ETHERNET = false;
                wifiEnabled = false;

                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (n.OperationalStatus == OperationalStatus.Up)
                    {
                        // Only an up Wireless80211 adapter counts as Wi-Fi; tunnels and other
                        // virtual adapters leave a wired machine on the wired check.
                        if (n.NetworkInterfaceType.ToString() == "Wireless80211")
                        {
                            wifiEnabled = true;
                        }
                    }
                }
            // With no up Wi-Fi adapter, the gateway-based check runs instead and the wireless
            // block below is skipped.
            if(wifiEnabled==false)
            {
                runEthernetCheck();
                return;
            }
            }
             catch (Exception e)
                 {
                 // After logging, execution still continues into the wireless check below, even
                 // though the steps above did not finish.
                 PrivatiseLog.Write("something went wrong with checking networks " + e);
                 }


            try {
                ETHERNET = false;
                // Each wireless interface is handled in turn, and trusted is reset for each one,
                // so with several adapters each interface can stop or start the tunnel on its own
                // result.
                WlanClient wlan = new WlanClient();
                foreach (WlanClient.WlanInterface wlanIface in wlan.Interfaces)
                {
                    Wlan.WlanAssociationAttributes wlanConnectionAttributes = wlanIface.CurrentConnection.wlanAssociationAttributes;
                    PhysicalAddress bssid = wlanConnectionAttributes.Dot11Bssid;
                    Wlan.Dot11Ssid ssid = wlanIface.CurrentConnection.wlanAssociationAttributes.dot11Ssid;
                    // PhysicalAddress.ToString gives the hex bytes with no separators, e.g.
                    // 001122AABBCC.
                    currentBSSID = bssid.ToString();

                    if (currentBSSID == null)
                    {
                        Console.WriteLine("could not get mac address of connection");
                        return;
                    }
                    // On the first check since start, the BSSID is recorded, and an override that
                    // is already set is kept by marking the connection as not untrusted.
                    if (lastBSSID == null)
                    {
                        lastBSSID = currentBSSID;

                        if (overrideTrusted)
                        {
                            unTrustedConnect = false;
                        }
                    }
                    else if (lastBSSID != currentBSSID)
                    {
                        // Moving to a different access point drops any override and re-arms the
                        // automatic start; an unchanged BSSID leaves both flags as they were.
                        overrideTrusted = false;
                        unTrustedConnect = true;
                    }

                    lastBSSID = currentBSSID;
                    trusted = false;

                    if (globalTrustedNetworks != null)
                    {
                        foreach(var n in globalTrustedNetworks)
                        { 
                            // Both sides are stripped down to letters, digits, '.' and '_' and
                            // then compared without regard to case, so a global entry written as
                            // aa:bb:cc or AA-BB-CC still matches AABBCC.
                            string globalBSSIDS = RemoveSpecialCharacters(n.bssid.ToString());
                            currentBSSID = RemoveSpecialCharacters(currentBSSID);

                            // Entries whose adapter is ethernet are left to runEthernetCheck.
                            if(n.adapter.ToString() != "ethernet")
                            {
                                if (currentBSSID.ToLower() == globalBSSIDS.ToLower())
                                {
                                    trusted = true;
                                    unTrustedConnect = false;
                                }

                            }
                        }
                    }

                    if (Properties.Settings.Default.Macs != null)
                    {
                        foreach (string mac in Properties.Settings.Default.Macs)
                        {
                            // Each entry is comma-separated with the BSSID in the second field,
                            // compared exactly and case-sensitively; an entry with no comma is
                            // skipped.
                            string[] mac_array = mac.Split(',');
                            if (mac_array.Length < 2)
                            {
                                continue;
                            }

                            // The stored second field must be in the separator-free form produced
                            // above, e.g. 001122AABBCC, for this comparison to match.
                            if (currentBSSID == mac_array[1])
                            {
                                trusted = true;
                                unTrustedConnect = false;
                            }
                        }
                    }

                    // A trusted network stops a running tunnel unless the user has overridden
                    // trust.
                    if (trusted == true && !overrideTrusted && OpenVPNController.VpnOn == true)
                    {
                   
                    _notifyIcon.ShowBalloonTip(5000, "Trusted Network Found", "This network is trusted. Privatise will stop encrypting your connection.", System.Windows.Forms.ToolTipIcon.Info);
                    OpenVPNController.stopOpenVPN(false, false);
                    OpenVPNController.VpnOn = false;
                
                    }

                    if (ServerList.bestServer != null)
                    {
                        // The tunnel is started only when a best server is known, trust is not
                        // overridden, no start is already in progress, the tunnel is off and
                        // unTrustedConnect is set. That last flag stays false for an overridden or
                        // trusted network until the BSSID changes.
                        if (trusted == false && !overrideTrusted && OpenVPNController.startingOpenVPN == false && OpenVPNController.VpnOn == false && unTrustedConnect == true)
                        {
                            PrivatiseLog.Write("untrusted: " + currentBSSID);
                            PrivatiseLog.Write("untrusted: " + lastBSSID);
                            _notifyIcon.ShowBalloonTip(5000, "Untrusted Network Found", "This network is untrusted. Activating Privatise and encrypting your Internet traffic.", System.Windows.Forms.ToolTipIcon.Info);
                            OpenVPNController.startOpenVPN(ServerList.bestServer.hostname, false, false, false);
                        }
                    }
                }
             
                
            }catch (Exception x) {
                PrivatiseLog.Write("something went wrong with the wireless check " + x);

                try {
                    // Fallback after a failed wireless check: SSIDs are read again from a fresh
                    // WlanClient, each taken as SSIDLength ASCII bytes, and the ethernet check
                    // runs only if this attempt also throws.
                    WlanClient wlanClient = new WlanClient();

                    Collection<string> colConnectedSsid = new Collection<string>();
               
                    foreach (WlanClient.WlanInterface wlanIface in wlanClient.Interfaces)
                    {
                        Wlan.Dot11Ssid ssid = wlanIface.CurrentConnection.wlanAssociationAttributes.dot11Ssid;
                        colConnectedSsid.Add(new string(System.Text.Encoding.ASCII.GetChars(
                                    ssid.SSID, 0, (int)ssid.SSIDLength)));
                    }
                    }
            catch
                {
                    runEthernetCheck();
                }

            }

        }

        /// <summary>
        /// Used when no Wi-Fi adapter is up. It restarts the service behind ip6Controller, sends it
        /// custom command 132, and then checks the cgm.txt value against tmacs.txt and the ethernet
        /// entries of globalTrustedNetworks. It can stop the tunnel but never starts it.
        /// </summary>
        public static void runEthernetCheck()
        {
            trusted = false;
            ETHERNET = false;

            
            // Without internet, the method does nothing else and leaves trusted and ETHERNET
            // false.
            if (internetOn)
            {
                ETHERNET = true;
                Console.WriteLine("ETHERNET*****: " + ETHERNET.ToString());

                // Any exception from here on is logged; trusted stays false and the tunnel is
                // left as it is.
                try {
                // A running service is stopped and then started again with
                // OpenVPNController.argArray; WaitForStatus without a timeout blocks until that
                // state is reached.
                if (OpenVPNController.ip6Controller.Status == ServiceControllerStatus.Running)
                {
                    OpenVPNController.ip6Controller.Stop();
                    OpenVPNController.ip6Controller.WaitForStatus(ServiceControllerStatus.Stopped);
                    OpenVPNController.ip6Controller.Start(OpenVPNController.argArray);
                    OpenVPNController.ip6Controller.WaitForStatus(ServiceControllerStatus.Running);

                    OpenVPNController.ip6Controller.ExecuteCommand(132);
                    
                }
                else
                {
                    // A service that is already starting is only waited on. Otherwise it gets up
                    // to 30 seconds to reach Stopped, and the
                    // System.ServiceProcess.TimeoutException raised after that is caught below.
                    if (OpenVPNController.ip6Controller.Status != ServiceControllerStatus.StartPending)
                    {
                        OpenVPNController.ip6Controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        OpenVPNController.ip6Controller.Start(OpenVPNController.argArray);
                    }
                    OpenVPNController.ip6Controller.WaitForStatus(ServiceControllerStatus.Running);

                    OpenVPNController.ip6Controller.ExecuteCommand(132);
                      
                }


                    string path = PrivatiseAppDirectory + "\\cgm.txt";
                string cgm = File.Exists(path) ? File.ReadAllText(path) : "";
                // Hyphens are removed, e.g. 00-11-22-AA-BB-CC becomes 001122AABBCC, and a missing
                // file gives an empty string.
                string gatewayMac = cgm.Replace("-", string.Empty);
                Console.WriteLine("TEXT!!" + gatewayMac);
                Console.WriteLine("lastbssid: " + lastBSSID);
                Console.WriteLine("HelperFunctions.overrideTrusted: " + HelperFunctions.overrideTrusted);

                // A missing or empty cgm.txt ends the check with trusted false and leaves the
                // tunnel as it is.
                if (File.Exists(PrivatiseAppDirectory + "\\cgm.txt"))
                {
                    if (IsTextFileEmpty(PrivatiseAppDirectory + "\\cgm.txt"))
                    {
                    Console.WriteLine("cgm empty");
                    return;
                    }

                    // Same override rules as the Wi-Fi path, plus an unchanged identifier keeps an
                    // override active. The identifier is recorded for the next check.
                    if (lastBSSID == null || lastBSSID == "")
                    {
                        lastBSSID = gatewayMac; 

                        if (overrideTrusted)
                        {
                            unTrustedConnect = false;
                        }
                    }
                    else if (lastBSSID != gatewayMac)
                    {
                        unTrustedConnect = true;
                        overrideTrusted = false;
                    }else if (String.Equals(gatewayMac, lastBSSID))
                    {
                        if (overrideTrusted)
                        {
                            unTrustedConnect = false;
                            Console.WriteLine(unTrustedConnect + " UTConnect");
                        }
                }
                    lastBSSID = gatewayMac;

                }
                else
                {
                    Console.WriteLine("cgm doesn't exist");
                    return;
                }
                Console.WriteLine("HelperFunctions.overrideTrusted: " + HelperFunctions.overrideTrusted);

                if (File.Exists(PrivatiseAppDirectory + "\\tmacs.txt"))
                {
                    if (new FileInfo(PrivatiseAppDirectory + "\\tmacs.txt").Length == 0)
                    {
                        empty = true;
                        Console.WriteLine("utconnect:"+unTrustedConnect);
                    }
                    else
                    {
                        empty = false;
                    }

                    // tmacs.txt is searched as raw text with a case-sensitive Contains, so the
                    // value matches wherever it appears in the file. An empty gatewayMac is
                    // excluded because Contains of an empty string is always true.
                    if (gatewayMac.Length > 0 && File.ReadAllText(PrivatiseAppDirectory + "\\tmacs.txt").Contains(gatewayMac))
                    {
                        trusted = true;
                        unTrustedConnect = false;
                        PrivatiseLog.Write("TRUSTED NETWORK: " + gatewayMac);
                    }
                }
                else
                {
                    empty = true;
                }
                    if (globalTrustedNetworks != null)
                    {
                        foreach (var n in globalTrustedNetworks)

                        {
                        // Only ethernet entries are checked here, and they are compared exactly
                        // with gatewayMac, without the stripping and case folding that the Wi-Fi
                        // path applies.
                        if (n.adapter.ToString() == "ethernet")
                        {
                            if (gatewayMac == n.bssid.ToString())
                            {

                                Console.WriteLine("trusted checknetwork " + n.bssid.ToString());
                                Console.WriteLine("trusted  current checknetwork " + gatewayMac);
                                PrivatiseLog.Write("TRUSTED NETWORK FOUND: Current BSSID:" + gatewayMac + " Global BSSID:" + n.bssid.ToString());
                                trusted = true;
                                unTrustedConnect = false;


                            }
                        }
                    }
                }

                    // As on the other paths, a trusted result stops a running tunnel unless trust
                    // is overridden.
                    if (trusted == true && !overrideTrusted && OpenVPNController.VpnOn == true)
                    {
                        _notifyIcon.ShowBalloonTip(5000, "Trusted Network Found", "This network is trusted. Privatise will stop encrypting your connection.", System.Windows.Forms.ToolTipIcon.Info);
                        OpenVPNController.stopOpenVPN(false, false);
                        OpenVPNController.VpnOn = false;

                    }
                }
                    catch (Exception e)
                    {
                        PrivatiseLog.Write("something went wrong with the ethernet check " + e);
                    }
                }

            
        }

        /// <summary>
        /// Keeps ASCII letters, digits, '.' and '_' and drops everything else, so 00:1a-2B becomes
        /// 001a2B. It is an extension method on string, and a null input throws when the foreach
        /// enumerates it.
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
