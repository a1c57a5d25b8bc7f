/*
 * Fetches the account's server list and settings from the backend, sorts the servers into auto,
 * geo and dedicated groups, and picks a server to connect to. getServerList stops the OpenVPN
 * service, downloads the init response, copies its settings into HelperFunctions fields, rebuilds
 * the static lists and mode flags, updates the window and then starts background watchers,
 * including the checkStatus polling loop. getFastestAutoServer and getFastestServerInCountry wait
 * on the serversReceived and serversFailedCount values that getServerList sets, ping the
 * candidates, store the winner in bestServer and pass its ip to OpenVPNController.startOpenVPN.
 * All state is shared through static fields, and gettingServerList and gettingFastestAuto act as
 * re-entry flags.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace BelteVia
{
    /// <summary>
    /// Each instance is one server entry deserialized from the JSON servers array, while the static
    /// members hold the lists and flags that every method below reads and rewrites.
    /// </summary>
    class ServerList
    {
        /// <summary>
        /// Set true only after a successful parse in getServerList. Both fastest-server methods
        /// spin until it is true or the failure count reaches 3, and nothing in this class sets it
        /// back to false.
        /// </summary>
        public static bool serversReceived = false;
        /// <summary>
        /// Becomes true when a geo entry is seen. A later dedicated entry clears it again, and it
        /// decides whether enableGeo runs.
        /// </summary>
        public static bool geoEnabled = false;
        public static bool serversFailed = false;
        /// <summary>
        /// Incremented on every failed fetch. Only the first failure schedules a retry, the waiting
        /// loops give up at 3, and they reset it to 0 before fetching again.
        /// </summary>
        public static int serversFailedCount = 0;
        /// <summary>
        /// Replaced wholesale on each fetch with entries of every type. In MSP mode,
        /// getFastestServerInCountry searches it by company.
        /// </summary>
        public static List<ServerList> serverList = new List<ServerList>();
        /// <summary>
        /// Entries of type "auto". These are the candidates that getFastestAutoServer pings.
        /// </summary>
        public static List<ServerList> serverAutoList = new List<ServerList>();
        /// <summary>
        /// Entries of type "geo". They are used for per-country selection and as the fallback when
        /// auto selection fails.
        /// </summary>
        public static List<ServerList> serverGeoList = new List<ServerList>();
        public static List<ServerList> serverMSPCustomerList = new List<ServerList>();
        /// <summary>
        /// Country names of the geo servers, deduplicated and sorted. They feed the geo menu.
        /// </summary>
        public static List<string> serverCountryList = new List<string>();
        public static List<string> serverMSPList = new List<string>();
        /// <summary>
        /// The currently chosen server. A dedicated entry assigns it during parsing, and it is not
        /// cleared on refetch, so the null checks in the fallback paths see any earlier choice.
        /// </summary>
        public static ServerList bestServer;
       
        /// <summary>
        /// Ends true only when the list has a dedicated entry and no customer entry, whichever of
        /// the two comes first.
        /// </summary>
        public static bool dedicatedServer = false;
        /// <summary>
        /// True when any customer entry exists. It makes both fastest-server methods skip pinging.
        /// </summary>
        public static bool MSPList = false;
        public static bool gettingFastestAuto = false;
        public static bool gettingServerList = false;

        public string ISO { get; set; }
        public string ip { get; set; }
        public string country { get; set; }
        public string country_name { get; set; }
        public string hostname { get; set; }
        public string server_name { get; set; }
        public string company { get; set; }
        /// <summary>
        /// Compared against "auto", "customer", "geo" and "dedicated". Any other value is ignored
        /// by the sorting loop.
        /// </summary>
        public string type { get; set; }

        /// <summary>
        /// Round-trip time in milliseconds from the last successful ping. It is only meaningful
        /// while badPing is false.
        /// </summary>
        public long ping { get; set; }
        public bool badPing { get; set; }

        public string number { get; set; }




        /// <summary>
        /// async void, so callers cannot await it or observe its failures. Every error ends in one
        /// of the two catch blocks, and onStart is only passed on to HelperFunctions.checkUpdates.
        /// </summary>
        public static async void getServerList(bool onStart = false)
        {
            try
            {
                // Re-entry guard: a call made while a fetch is in progress returns at once.
                if (gettingServerList)
                {
                    return;
                }
                // The VPN must be down before the list is fetched. If the service is running, it
                // is stopped and VpnOn is cleared.
                if (OpenVPNController.controller.Status == ServiceControllerStatus.Running)
                {
                    OpenVPNController.VpnOn = false;
                    OpenVPNController.controller.Stop();

                }
                // Blocks the calling thread until the service reports Stopped, whether or not this
                // call requested the stop.
                OpenVPNController.controller.WaitForStatus(ServiceControllerStatus.Stopped);
                gettingServerList = true;
                // The query string carries account, device, OS user, machine name, MAC address and
                // hardware identifiers, so the backend can tie the response to this device.
                var url = $"{HelperFunctions.PrivatiseURL}/api/init-privatise/?un={HelperFunctions.username}&device={HelperFunctions.devicename}&" +
                    $"id=win&key=YOUR_API_KEY&device_username={Environment.UserName}&version=3.0.3" +
                    $"&device_name={Environment.MachineName}&macaddress={HelperFunctions.deviceMacAddress}&hardwareId={HelperFunctions.cpuInfo}";
                Console.WriteLine(url);
                try
                {
                    using (var httpClient = new HttpClient())
                    {

                        var jsonData = await httpClient.GetStringAsync(url);

                        // Parsed as dynamic, so every field access below is resolved at run time.
                        // A missing servers or splits array throws, and the catch below treats
                        // that as a failed fetch.
                        dynamic jsonServerList = JsonConvert.DeserializeObject(jsonData);

                        serverList = jsonServerList.servers.ToObject<List<ServerList>>();
                        HelperFunctions.userEmail = jsonServerList.email;
                        HelperFunctions.userCompany = jsonServerList.company_name;
                        HelperFunctions.control = jsonServerList.control;
                        HelperFunctions.activated = jsonServerList.activated;
                        HelperFunctions.companyName = jsonServerList.companyName;
                        HelperFunctions.companyContact = jsonServerList.company_contact;
                        HelperFunctions.logo_url = jsonServerList.logo_url;
                        HelperFunctions.splitList = jsonServerList.splits.ToObject<List<string>>();
                        HelperFunctions.winUpdate = jsonServerList.win_update;
                        HelperFunctions.isServer = jsonServerList.isServer;
                        HelperFunctions.AD = jsonServerList.ADEnabled;
                        HelperFunctions.DCIP = jsonServerList.DCIP;
                        HelperFunctions.classicSplit = jsonServerList.classic_tunnel;
                        HelperFunctions.blockLocal = jsonServerList.block_local;
                        HelperFunctions.isMSP = jsonServerList.is_msp;
                        Console.WriteLine("SPLIT: " + HelperFunctions.classicSplit.ToString());
                        // Server machines never use WireGuard, whatever the response's wireguard
                        // field says.
                        if (HelperFunctions.isServer)
                        {
                            HelperFunctions.wireguard = false;
                        }
                        else
                        {

                            HelperFunctions.wireguard = jsonServerList.wireguard;
                        }
                        HelperFunctions.wireguardServerPublicKey = jsonServerList.public_key;
                        HelperFunctions.staticIP = jsonServerList.static_ip;
                        HelperFunctions.updatedTime = jsonServerList.last_updated;
                        HelperFunctions.group_id = jsonServerList.group_id;
                        HelperFunctions.uninstall = jsonServerList.uninstall;
                        // An uninstall flag triggers RemovePrivatise, but the rest of this method
                        // still runs afterwards.
                        if (HelperFunctions.uninstall)
                        {
                            HelperFunctions.RemovePrivatise();
                        }
                        // DownloadWG runs on a background thread, so the fetch does not wait for
                        // it and the thread does not keep the process alive.
                        Thread downloadWG = new Thread(HelperFunctions.DownloadWG);
                        downloadWG.IsBackground = true;
                        downloadWG.Start();

                        // Only the exact value "immediate" clears onReboot. Any other value,
                        // including an absent one, sets it.
                        if (jsonServerList.win_update_time == "immediate")
                        {


                            HelperFunctions.onReboot = false;

                        }
                        else
                        {
                            HelperFunctions.onReboot = true;
                        }

                        // Either dns_enabled or ADEnabled being true sets the string "true".
                        // Neither ever clears it, so a value set by an earlier fetch stays.
                        if (jsonServerList.dns_enabled == true)
                        {
                            HelperFunctions.dnsEnabled = "true";

                        }
                        if (jsonServerList.ADEnabled == true)
                        {
                            HelperFunctions.dnsEnabled = "true";
                        }
                        HelperFunctions.checkDNS(jsonServerList.dns_ip.ToString());

                        // White-labelling is awaited before the update check, so the update check
                        // runs after branding is applied.
                        await HelperFunctions.whiteLabel();
                        HelperFunctions.checkUpdates(onStart);


                        PrivatiseLog.Write("Server List: " + jsonServerList);
                        // A refetch rebuilds the lists and modes from this answer alone.
                        serverAutoList.Clear();
                        serverGeoList.Clear();
                        serverCountryList.Clear();
                        MSPList = false;
                        dedicatedServer = false;
                        geoEnabled = false;
                        // Order matters in this loop. A customer entry cancels dedicated mode
                        // whether it comes before or after the dedicated entry, and a dedicated
                        // entry clears geoEnabled, which a later geo entry turns back on.
                        foreach (var server in serverList)
                        {
                            if (server.type == "auto")
                            {
                                serverAutoList.Add(server);
                            }
                            else if (server.type == "customer")
                            {
                                MSPList = true;
                                dedicatedServer = false;
                            }
                            else if (server.type == "geo")
                            {
                                if (!geoEnabled)
                                {

                                    geoEnabled = true;

                                }

                                serverGeoList.Add(server);
                                // Each geo server's country name is logged and collected.
                                // Duplicates are removed after the loop.
                                PrivatiseLog.Write(server.country_name.ToString());
                                serverCountryList.Add(server.country_name);

                            }
                            else if (server.type == "dedicated")
                            {
                                PrivatiseLog.Write("dedicated");
                                // With entries [geo, dedicated], geoEnabled ends false. With
                                // [dedicated, geo], it ends true because the geo entry comes last.
                                geoEnabled = false;
                                // With several dedicated entries, the last one in the list becomes
                                // bestServer.
                                bestServer = server;
                                dedicatedServer = true;
                                if (MSPList)
                                {
                                    dedicatedServer = false;
                                }
                            }

                        }

                        // Deduplicates and sorts with the default string comparer. For example,
                        // ["US","DE","US"] becomes ["DE","US"].
                        serverCountryList = serverCountryList.Distinct().OrderBy(x => x).ToList();
                        MainWindow.AppWindow.addMenuItemsToGeoButton(serverCountryList);


                        // Setting this flag releases the spin loops in the two fastest-server
                        // methods.
                        serversReceived = true;
                        // Despite the variable name, this serializes the whole geo server list and
                        // is used only for the log line below.
                        var distinctCountryList = JsonConvert.SerializeObject(serverGeoList);

                        PrivatiseLog.Write(" geo list:" + distinctCountryList);

                        if (geoEnabled)
                        {
                            // enableGeo touches the window, so it is marshalled to the UI thread
                            // with Dispatcher.Invoke.
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                MainWindow.AppWindow.enableGeo();
                            }));

                        }

                        // MSP accounts get the MSP menu filled and then enabled on the UI thread.
                        if (HelperFunctions.isMSP)
                        {
                            MainWindow.AppWindow.addMenuItemsToMSPButton();
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                MainWindow.AppWindow.enableMSP();
                            }));
                        }

                        // Auto-connect happens only when no connection attempt is in progress and
                        // the appStart setting is on.
                        if (!OpenVPNController.startingOpenVPN)
                        {
                            if (Properties.Settings.Default.appStart)
                            {
                                MainWindow.AppWindow.startOpenVPN();
                            }

                        }
                    }
                    // Reached only after a successful fetch. The flag is cleared so later
                    // refreshes are allowed, and internetOn is set.
                    gettingServerList = false;
                    HelperFunctions.internetOn = true;
                    // A new checkStatus thread is started after every successful fetch, and
                    // checkStatus has no exit from its loop.
                    Thread checkStatus = new Thread(ServerList.checkStatus);
                    checkStatus.IsBackground = true;
                    checkStatus.Start();
                    Thread checkIfRunning = new Thread(HelperFunctions.checkifRunning);
                    checkIfRunning.IsBackground = true;
                    checkIfRunning.Start();

                    // Server machines watch the server agent, and all other machines watch the
                    // ordinary agent.
                    if (HelperFunctions.isServer)
                    {
                        Thread checkIfServerAgentRunning = new Thread(HelperFunctions.checkServerAgentUpAsync);
                        checkIfServerAgentRunning.IsBackground = true;
                        checkIfServerAgentRunning.Start();
                    }
                    else
                    {
                        Thread checkIfAgentRunning = new Thread(HelperFunctions.checkAgentUpAsync);
                        checkIfAgentRunning.IsBackground = true;
                        checkIfAgentRunning.Start();

                    }


                }
                catch (Exception e)
                {
                    // Clears the guard so a later call can retry. Only the first failure (count 0)
                    // starts HelperFunctions.getServerList on a new thread. Every failure
                    // increments the count, so after three failures the waiting loops stop
                    // waiting.
                    gettingServerList = false;
                    PrivatiseLog.Write($"Something went wrong getting server list: {e?.ToString()}");
                    if (serversFailedCount < 1)
                    {
                        Thread thread = new Thread(HelperFunctions.getServerList);
                        thread.Start();
                    }
                    serversFailedCount++;
                }
            }
            catch (Exception ex)
            {
                // Catches errors outside the fetch itself, such as service control calls. This
                // path neither clears gettingServerList nor counts a failure.
                PrivatiseLog.Write($"Something went wrong with getting serverlist: {ex?.ToString()}");

            }




        }



        /// <summary>
        /// Polls the check-status endpoint, first after 10 seconds and then every 10 minutes. If
        /// the group id or group modified time differs from what getServerList stored, it stops the
        /// VPN and sends command 143 through ip6Controller. Updates are also checked on every
        /// cycle.
        /// </summary>
        async static public void checkStatus()
        {
            Thread.Sleep(10000);
            while (true)
            {
                try
                {
                    // While a fetch or a connection start is in progress, continue skips the
                    // 10-minute sleep, so the loop re-checks straight away.
                    if (gettingServerList)
                    {
                        continue;
                    }
                    if (OpenVPNController.startingOpenVPN)
                    {
                        continue;
                    }

                    Console.WriteLine("get servers thread");
                    var checkStatusURL = $"{HelperFunctions.PrivatiseURL}/api/check-status/{HelperFunctions.username}";

                    try
                    {
                        using (var httpClient = new HttpClient())
                        {

                            string jsonData = await httpClient.GetStringAsync(checkStatusURL);

                            dynamic jsonServerList = JsonConvert.DeserializeObject(jsonData);

                            // group_modified is compared with HelperFunctions.updatedTime, which
                            // getServerList took from last_updated.
                            string updatedTime = jsonServerList.group_modified;
                            string staticIP = jsonServerList.static_ip;
                            // Converted to int, so a missing or non-numeric group_id throws and is
                            // swallowed by the catch below.
                            int groupID = jsonServerList.group_id;
                            HelperFunctions.uninstall = jsonServerList.uninstall;
                            if (HelperFunctions.uninstall)
                            {
                                HelperFunctions.RemovePrivatise();
                            }
                            Console.WriteLine("DATA!!!!");
                            Console.WriteLine(updatedTime);
                            Console.WriteLine(HelperFunctions.updatedTime);
                            Console.WriteLine(groupID);
                            Console.WriteLine(HelperFunctions.group_id);



                            // For example, a stored group 5 with a response of 7 triggers the
                            // stop. string.Equals treats two nulls as equal, so a time absent on
                            // both sides does not trigger it.
                            if (groupID != HelperFunctions.group_id || !string.Equals(updatedTime, HelperFunctions.updatedTime))
                            {
                                try
                                {
                                    OpenVPNController.stopOpenVPN(false, false);

                                    // Failures of the stop or of the service command are
                                    // swallowed, so the loop keeps running.
                                    OpenVPNController.ip6Controller.ExecuteCommand(143);
                                }
                                catch
                                {

                                }
                            }
                        }
                    }
                    catch
                    {

                    }
                }
                catch (Exception e)
                {

                    PrivatiseLog.Write($"sommething went wrong with checking status: {e?.ToString()}");
                }
                try
                {
                    // Runs every cycle, even when the status request failed.
                    HelperFunctions.checkUpdates(false);
                }
                catch (Exception e)
                {
                    PrivatiseLog.Write($"Problem checking updates on check: {e?.ToString()}");
                }
                // 600000 ms is 10 minutes between polls.
                Thread.Sleep(600000);
            }


        }
        /// <summary>
        /// Connects to the dedicated or MSP server if one is set. Otherwise it pings every auto
        /// server and connects to the fastest reachable one, falling back to the first geo server.
        /// gettingFastestAuto blocks overlapping calls.
        /// </summary>
        public async static void getFastestAutoServer()
        {
            if (gettingFastestAuto)
            {
                return;
            }
            gettingFastestAuto = true;
            MainWindow.defaultServer = true;
            // Spins on the calling thread without sleeping until the list arrives or three fetch
            // failures have been counted.
            while (!serversReceived)
            {
                if (serversFailedCount >= 3)
                {

                    break;
                }
                else
                {
                    continue;
                }

            }
            // This equals !serversReceived && serversFailedCount >= 3. The method stops the VPN,
            // resets the counter and refetches, but does not retry the connection itself.
            if (!serversReceived && !(serversFailedCount < 3))
            {
                OpenVPNController.stopOpenVPN(false, false);
                serversFailedCount = 0;
                gettingFastestAuto = false;
                getServerList();
                return;
            }

            try
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    MainWindow.AppWindow.globeBorder.Background = new SolidColorBrush(Colors.LightGray);
                    MainWindow.AppWindow.locationBorder.Background = new SolidColorBrush(Colors.LightGray);
                }));
            }
            catch (Exception ex)
            {
                PrivatiseLog.Write($"Something went wrong with setting the background to light gray in serverlist.getfastestautoserver: {ex?.ToString()}");
            }

            // Set before a server is chosen. It makes checkStatus wait and stops getServerList
            // from auto-starting. Each failure path below clears it.
            OpenVPNController.startingOpenVPN = true;
            Console.WriteLine("Starting OpenVPN: " + OpenVPNController.startingOpenVPN.ToString());
            // Dedicated and MSP modes skip pinging. If bestServer is null, reading its ip throws,
            // and the catch falls back to the first geo server.
            if (dedicatedServer || MSPList)
            {
                try
                {
                    OpenVPNController.startOpenVPN(bestServer.ip.ToString());
                    PrivatiseLog.Write("bestserver dedicated:" + bestServer.ip.ToString());
                }
                catch (Exception e)
                {
                    try
                    {
                        if (bestServer == null)
                        {
                            // First throws when there are no geo servers. The outer catch then
                            // clears startingOpenVPN and stops the VPN.
                            bestServer = serverGeoList.Where(s => s.type == "geo").First();
                            PrivatiseLog.Write("bestserver null geo:" + bestServer.ip.ToString());

                            OpenVPNController.startOpenVPN(bestServer.ip.ToString());
                        }
                        else
                        {

                            PrivatiseLog.Write($"something went wrong with getting bestserver 1 {e?.ToString()}");
                            OpenVPNController.startingOpenVPN = false;
                            OpenVPNController.stopOpenVPN(false, false);
                        }
                    }
                    catch (Exception ex)
                    {
                        PrivatiseLog.Write($"something went wrong with getting bestserver 2{ex?.ToString()}");
                        OpenVPNController.startingOpenVPN = false;
                        OpenVPNController.stopOpenVPN(false, false);
                        OpenVPNController.stopOpenVPN(false, false);

                    }
                }
                // Cleared after every outcome of the dedicated/MSP branch.
                gettingFastestAuto = false;

            }
            else
            {


                Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        MainWindow.AppWindow.statusText.Text = "Finding Optimal Connection";
                    }));

                // Iterates a copy, so a refetch that clears serverAutoList mid-loop does not
                // invalidate this enumeration.
                foreach (var server in serverAutoList.ToList())
                {
                    PrivatiseLog.Write("autoserver: " + server?.ToString());

                    string address = server.ip;
                    Ping pinger = new Ping();
                    // Unreachable until a ping succeeds, so a silent server is never the fastest.
                    server.badPing = true;
                    try
                    {


                        // A non-success reply such as a timeout returns normally and leaves
                        // badPing true. Only thrown errors reach the retry path.
                        PingReply pingReply = await pinger.SendPingAsync(address);

                        if ((pingReply != null) && (pingReply.Status == IPStatus.Success))
                        {
                            PrivatiseLog.Write(string.Format("Ping to {0}...{1}ms", address, pingReply.RoundtripTime));
                            server.ping = pingReply.RoundtripTime;
                            server.badPing = false;
                            // A reported round trip of -1 is treated as unreachable even though
                            // the status is Success.
                            if (server.ping == -1)
                            {
                                server.badPing = true;

                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // After an exception, the method waits 2 seconds on the current thread and
                        // pings once more. If that also fails, the server stays marked bad.
                        PrivatiseLog.Write($"First ping failed...most likely a wakeup from sleep issue: {e?.ToString()}");
                        try
                        {


                            Thread.Sleep(2000);
                            PingReply pingReply = await pinger.SendPingAsync(address);

                            if ((pingReply != null) && (pingReply.Status == IPStatus.Success))
                            {
                                PrivatiseLog.Write(string.Format("Ping to {0}...{1}ms", address, pingReply.RoundtripTime));
                                server.ping = pingReply.RoundtripTime;
                                server.badPing = false;
                                if (server.ping == -1)
                                {
                                    server.badPing = true;

                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"something went wrong trying to ping: {ex?.ToString()}");
                        }


                    }
                }

                try
                {
                    // Picks the lowest ping among reachable servers, and ties keep list order
                    // because OrderBy is stable. For A 40 ms, B unreachable and C 30 ms, C wins.
                    // First throws when no server answered.
                    bestServer = serverAutoList.Where(s => !s.badPing).OrderBy(s => s.ping).First();



                    PrivatiseLog.Write("bestserver auto:" + bestServer.ip.ToString());
                    gettingFastestAuto = false;
                    // The extra true argument is passed only on this auto-selected path.
                    OpenVPNController.startOpenVPN(bestServer.ip.ToString(), true);

                }

                catch (Exception e)
                {
                    // Also reached when startOpenVPN itself throws. Both branches fall back to the
                    // first geo server and connect without pinging.
                    try
                    {

                        if (bestServer == null)
                        {
                            bestServer = serverGeoList.Where(s => s.type == "geo").First();
                            PrivatiseLog.Write("bestserver geo " + e?.ToString());
                            OpenVPNController.startOpenVPN(bestServer.ip.ToString());
                            gettingFastestAuto = false;
                        }
                        else
                        {

                            bestServer = serverGeoList.Where(s => s.type == "geo").First();
                            PrivatiseLog.Write("bestserver geo " + e?.ToString());
                            OpenVPNController.startOpenVPN(bestServer.ip.ToString());
                            gettingFastestAuto = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reached when there is no geo server or the fallback start fails. The
                        // attempt is abandoned and the VPN is stopped.
                        OpenVPNController.startingOpenVPN = false;
                        PrivatiseLog.Write($"something went wrong with getting bestserver 4{ex?.ToString()}");
                        OpenVPNController.stopOpenVPN(false, false);
                        gettingFastestAuto = false;
                    }

                }
            }


        }
        /// <summary>
        /// countryName is matched against country_name in geo mode but against company in MSP mode.
        /// Unlike getFastestAutoServer, this method has no re-entry flag, and it marks the choice
        /// as non-default.
        /// </summary>
        public async static void getFastestServerInCountry(string countryName)
        {
            MainWindow.defaultServer = false;
            // Same spin-wait as in getFastestAutoServer: it runs without sleeping until the list
            // arrives or three failures have been counted.
            while (!serversReceived)
            {
                if (serversFailedCount >= 3)
                {
                    break;
                }
                else
                {
                    continue;
                }

            }
            // Once the fetch has failed three times, the VPN is stopped, the counter reset and a
            // new fetch started. This call does not connect.
            if (!serversReceived && !(serversFailedCount < 3))
            {
                Console.WriteLine("no servers");

                OpenVPNController.stopOpenVPN(false, false);
                serversFailedCount = 0;
                getServerList();
                return;
            }

            // Set before the UI update so checkStatus and getServerList hold off while the server
            // is chosen.
            OpenVPNController.startingOpenVPN = true;

            try
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    MainWindow.AppWindow.globeBorder.Background = new SolidColorBrush(Colors.LightGray);
                    MainWindow.AppWindow.locationBorder.Background = new SolidColorBrush(Colors.LightGray);
                }));
            }
            catch (Exception ex)
            {
                PrivatiseLog.Write($"Something went wrong with setting the background to light gray in serverlist.getfastestserverincountry: {ex?.ToString()}");
            }

            Application.Current.Dispatcher.Invoke(new Action(() =>
             {
                 MainWindow.AppWindow.statusText.Text = "Finding Optimal Connection";
             }));
            try
            {

                // In MSP mode the first server of any type with a matching company is used without
                // pinging. If none matches, First throws, the catch below logs it, and selection
                // continues with the geo search by the same name.
                if (MSPList)
                {
                    bestServer = serverList.Where(s => s.company == countryName).First();
                    PrivatiseLog.Write("bestserver:" + bestServer.ip.ToString());
                    OpenVPNController.startOpenVPN(bestServer.ip.ToString());
                    return;

                }
                else
                {

                    // Only geo servers in the requested country are pinged, once each with no
                    // retry. An exception from any ping ends the loop and is logged.
                    foreach (var server in serverGeoList)
                    {
                        PrivatiseLog.Write($"{countryName} {server.country_name}");
                        if (server.country_name == countryName)
                        {

                            string address = server.ip;
                            Ping pinger = new Ping();
                            // Unreachable until a ping succeeds, so a silent server is never chosen.
                            server.badPing = true;

                            PingReply pingReply = await pinger.SendPingAsync(address);

                            if ((pingReply != null) && (pingReply.Status == IPStatus.Success))
                            {
                                PrivatiseLog.Write(string.Format("Ping to {0}...{1}ms", address, pingReply.RoundtripTime));
                                server.ping = pingReply.RoundtripTime;
                                server.badPing = false;
                                if (server.ping == -1)
                                {
                                    server.badPing = true;

                                }
                            }
                        }

                    }

                }




            }
            catch (Exception e)
            {
                PrivatiseLog.Write($"Problem pinging servers: {e?.ToString()}");
            }
            try
            {
                // Lowest ping among the reachable geo servers in the country. For example, with
                // pings of 80 ms and 35 ms and one timeout, the 35 ms server is chosen. First
                // throws if none answered.
                bestServer = serverGeoList.Where(s => !s.badPing && s.type == "geo" && s.country_name == countryName).OrderBy(s => s.ping).First();
                PrivatiseLog.Write("bestserver:" + bestServer.ip.ToString());
                OpenVPNController.startOpenVPN(bestServer.ip.ToString());

            }
            catch (Exception e)
            {

                // Falls back to the first geo server in the country, without a ping, only while
                // bestServer is still null. Otherwise the attempt is abandoned and the VPN is
                // stopped.
                if (bestServer == null)
                {
                    try
                    {
                        bestServer = serverGeoList.Where(s => s.type == "geo" && s.country_name == countryName).First();
                        OpenVPNController.startOpenVPN(bestServer.ip.ToString());
                    }
                    catch (Exception ex)
                    {
                        OpenVPNController.startingOpenVPN = false;
                        PrivatiseLog.Write($"Something went wrong, couldn't get best server: {ex?.ToString()}");
                        OpenVPNController.stopOpenVPN(false, false);
                    }
                }
                else
                {
                    OpenVPNController.startingOpenVPN = false;
                    PrivatiseLog.Write($"Something went wrong, could not get best server {e?.ToString()}");
                    OpenVPNController.stopOpenVPN(false, false);
                }


            }



        }
    }
}
