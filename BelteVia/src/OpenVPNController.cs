/*
 * Drives a VPN connection on Windows through two Windows services, using either an OpenVPN
 * configuration or a WireGuard tunnel, and keeps the window, tray icon and a set of static flags
 * in step with it. startOpenVPN prepares credential and runtime files, then either hands off to
 * startWireGuard or rewrites client.ovpn with the chosen server address, protocol and routing
 * lines. It then restarts the VPN service and calls connectToManagementInterface, which blocks on
 * getState until the client log reports completion or a poll limit runs out. stopOpenVPN and
 * stopWireGuard tear a connection down and restore the disconnected UI, while checkOpenVPN polls a
 * live connection and stops it when a check fails. All state is held in public static fields
 * shared by these methods, and most service actions are numbered custom commands sent through
 * ip6Controller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Newtonsoft.Json.Linq;
using Application = System.Windows.Application;

namespace BelteVia
{
    /// <summary>
    /// Every member is static, so all callers share one set of flags, service handles and the
    /// management connection rather than having one per instance.
    /// </summary>
    class OpenVPNController
    {
        public static TelnetConnection client = null;
        /// <summary>
        /// True while a stop is running; connectToManagementInterface's catch treats it as a reason
        /// to stop at once instead of waiting for ten failed tries.
        /// </summary>
        public static bool stoppingOpenVPN = false;
        /// <summary>
        /// True while a start is in progress; success paths, failure paths and stops clear it,
        /// except stops called with value set to true.
        /// </summary>
        public static bool startingOpenVPN = false;
        /// <summary>
        /// Counts start attempts: startOpenVPN adds one per call and a successful management step
        /// resets it to 0; after 10 or more, an exception in connectToManagementInterface stops the
        /// VPN.
        /// </summary>
        public static int connectionTries = 0;
        /// <summary>
        /// Set true once the tunnel is seen as up, either from the client log line in getState or
        /// from wg output in startWireGuard; checkOpenVPN keeps polling only while it stays true.
        /// </summary>
        public static bool VpnOn = false;
        /// <summary>
        /// When true, getState skips the management connection and decides from the client log
        /// alone; startOpenVPN sets it true on every call, and getState sets it true when
        /// connecting fails.
        /// </summary>
        public static bool noInterface = true;
        /// <summary>
        /// Copied from startOpenVPN's TCPOn argument; it picks the gateway address written to
        /// nasGateway.txt, the status text shown, and which failure branch
        /// connectToManagementInterface takes.
        /// </summary>
        public static bool trySecureTCP = false;
        public static bool startingWireGuard = false;
        /// <summary>
        /// Counts getState polls of the client log; startOpenVPN resets it to 0 before each start,
        /// and 200 polls end the wait with a failure.
        /// </summary>
        public static int loopNumber;
        public static string currentIP;
        /// <summary>
        /// Counts retries after a wake-up; connectToManagementInterface re-enters startOpenVPN at
        /// most twice before it gives up and resets this to 0.
        /// </summary>
        public static int wakeUpTries = 0;
        public static bool autoOn;
        public static bool fromWakeUp;
        /// <summary>
        /// Handle to the VPN service on the local machine. ServiceController caches Status, so the
        /// code calls Refresh before reading it whenever the current state matters.
        /// </summary>
        public static ServiceController controller = new ServiceController("PrivatiseService", Environment.MachineName);
        /// <summary>
        /// Handle to the second local service, which receives the numbered custom commands through
        /// ExecuteCommand and is started with argArray when it is not running.
        /// </summary>
        public static ServiceController ip6Controller = new ServiceController("PrivatiseIP6Service", Environment.MachineName);
        /// <summary>
        /// Start arguments for ip6Controller: two batch file paths and their folder under
        /// CommonApplicationData, plus MoveFiles.strSource, which is read once when this class is
        /// first initialised.
        /// </summary>
        public static string[] argArray = { Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Privatise\\stopIP6.bat", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Privatise\\startIP6.bat", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Privatise", MoveFiles.strSource };
        /// <summary>
        /// Static path fragment used for the vcruntime140.dll copy; other blocks in startOpenVPN
        /// declare locals with the same name, which hide this field inside those blocks.
        /// </summary>
        public static string strFile;
        /// <summary>
        /// Gives a name to the one custom command code that is used in several places; every other
        /// code is passed to ExecuteCommand as a bare integer.
        /// </summary>
        private enum ServiceMethods
        {
            stopIP6 = 130,
        }

        /// <summary>
        /// ip is the server address written into the remote line, auto makes the location flag
        /// follow ServerList.bestServer, TCPOn becomes trySecureTCP, and wakeUp becomes fromWakeUp
        /// for the retry logic. The method blocks its caller on service waits and log polling, and
        /// it touches the window only through Dispatcher.Invoke.
        /// </summary>
        public static void startOpenVPN(string ip, bool auto = false, bool TCPOn = false, bool wakeUp = false)
        {
            // File errors in this preparation step are swallowed, so a missing source file does
            // not stop the connect attempt that follows.
            try
            {
                // Copies username.txt from the source folder only when the destination lacks it,
                // so an existing credentials file is left in place.
                if (File.Exists(MoveFiles.strDest + "/username.txt") == false)
                {
                    string strFile = "\\username.txt";
                    File.Copy((MoveFiles.strSource + strFile), MoveFiles.strDest + strFile);
                }

                bool usernameIsEmpty;
                // A credentials file that exists but is empty is deleted and copied again from the
                // source folder.
                usernameIsEmpty = HelperFunctions.IsTextFileEmpty(MoveFiles.strDest + "/username.txt");
                if (usernameIsEmpty == true)
                {
                    string strFile = "\\username.txt";
                    File.Delete(MoveFiles.strDest + strFile);
                    File.Copy((MoveFiles.strSource + strFile), MoveFiles.strDest + strFile);
                }
                //wintun

                if (HelperFunctions.wintun == true)
                {
                    // With wintun enabled, the copy of vcruntime140.dll is repeated once a second
                    // until the file exists; if File.Copy throws, the catch below ends both the
                    // loop and the preparation step.
                    strFile = "\\vcruntime140.dll";
                    while (File.Exists(MoveFiles.strDest + strFile) == false)
                    {
                        File.Copy((MoveFiles.strSource + strFile), MoveFiles.strDest + strFile);
                        System.Threading.Thread.Sleep(1000);
                    }
                    ip6Controller.ExecuteCommand(149);
                }
            }
            catch
            {

            }
            // Resetting this makes getState rely on the client log instead of the management
            // connection for this attempt.
            noInterface = true;
            ServerList.gettingServerList = false;
            // The WireGuard path replaces everything below, so none of the OpenVPN config
            // rewriting or service handling runs when the wireguard flag is set.
            if (HelperFunctions.wireguard == true) {
                startWireGuard();
            }
            else {
                Storyboard sb = MainWindow.AppWindow.FindResource("AnimationStory") as Storyboard;
                // Dispatcher.Invoke runs the block on the UI thread and waits for it to finish, so
                // the connecting status is visible before the service waits below begin.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    sb.Begin(MainWindow.AppWindow.mainButton, true);
                    MainWindow.connectionStatus = "connecting";
                    MainWindow.AppWindow.statusText.Text = "Securing & Encrypting Connection";
                    MainWindow.AppWindow.largeLogo.Source = new BitmapImage(new Uri(HelperFunctions.logoYellow));
                    MainWindow.AppWindow.Icon = new BitmapImage(new Uri("pack://application:,,/images/PrivatiseYellow.ico"));
                    Console.WriteLine(MainWindow.connectionStatus);
                });
                HelperFunctions.createOrChangeTrayIcon("pack://application:,,/images/PrivatiseYellow.ico");
                // Refresh drops the cached status so that the Running test below sees the
                // service's current state.
                ip6Controller.Refresh();
                if (ip6Controller.Status == ServiceControllerStatus.Running)
                {

                }
                else
                {
                    // A service that is already starting is waited on until Running; any other
                    // state waits up to 30 seconds for Stopped before it is started with argArray.
                    if (ip6Controller.Status != ServiceControllerStatus.StartPending)
                    {
                        ip6Controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        ip6Controller.Start(argArray);
                    }
                    // This wait has no timeout, so the start blocks here until the service reports
                    // Running.
                    ip6Controller.WaitForStatus(ServiceControllerStatus.Running);
                }
                // Recorded for connectToManagementInterface, which retries only starts that came
                // from a wake-up.
                fromWakeUp = wakeUp;
                
                noInterface = true;
                trySecureTCP = TCPOn;
                autoOn = auto;
                PrivatiseLog.Write("Starting Openvpn, trySecureTCP: " + trySecureTCP + " Auto: " + autoOn);

                try
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MainWindow.AppWindow.globeBorder.Background = new SolidColorBrush(Colors.LightGray);
                        MainWindow.AppWindow.locationBorder.Background = new SolidColorBrush(Colors.LightGray);
                    });
                    Console.WriteLine("Grayed out location");
                }
                catch (Exception e)
                {
                    PrivatiseLog.Write("Something went wrong with setting the background to light gray in openvpncontroller.startopenvpn: " + e);
                }


                // Set before the service is touched, so other code sees a start in progress during
                // the long waits below.
                startingOpenVPN = true;
                controller.Refresh();
                ip6Controller.Refresh();
                    //Add a line break
                    string fileName = HelperFunctions.PrivatiseAppDirectory + "\\username.txt";
                    // ReadAllLines already splits at every line break, so the Replace has nothing
                    // to change in each line; the effect comes from WriteAllLines, which ends
                    // every line, the last included, with a line break. For example, "user\npass"
                    // is written back as "user\r\npass\r\n".
                    var lines = File.ReadAllLines(fileName);
                    var modifiedLines = new List<string>();
                    foreach (var line in lines)
                    {
                        modifiedLines.Add(line.Replace("\n", "\r\n"));
                    }
                    File.WriteAllLines(fileName, modifiedLines);
                Console.WriteLine("Refreshed Controller");
                
                    Console.WriteLine("Refreshed Controller");
                    // The status text depends on trySecureTCP; in TCP mode a tray balloon is also
                    // shown for 5000 ms to say the network block is being bypassed.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (trySecureTCP)
                        {
                            MainWindow.AppWindow.statusText.Text = "VPN blocked. Activating 'Unblock Assist'";
                            HelperFunctions._notifyIcon.ShowBalloonTip(5000, "Unblock Assist Initiated", "The network is blocking VPN connections. Unblock Assist has been activated to bypass the network block and encrypt your traffic.", ToolTipIcon.Info);
                        }
                        else
                        {
                            MainWindow.AppWindow.statusText.Text = "Securing & Encrypting Connection";
                        }
                    });
                
                Console.WriteLine("Securing & Encrypting Connection");
                    // For an automatic pick, the location flag shows the country of
                    // ServerList.bestServer rather than a server chosen by the user.
                    if (auto == true)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            MainWindow.AppWindow.changeLocationFlag(ServerList.bestServer.country_name, true);
                        });
                        Console.WriteLine("Change Location Flag When Auto");
                    }
                    // A running VPN service is stopped first so that it picks up the rewritten
                    // client.ovpn when it starts again.
                    if (controller.Status == ServiceControllerStatus.Running)
                    {
                        VpnOn = false;
                        
                        controller.Stop();
                        controller.WaitForStatus(ServiceControllerStatus.Stopped);
                    }

                    // This wait has no timeout, so the method blocks until the service reports
                    // Stopped, whatever state it was in.
                    controller.WaitForStatus(ServiceControllerStatus.Stopped);

                    connectionTries += 1;


                    startingOpenVPN = true;
                    // Resetting the counter gives getState a fresh budget of 200 polls for this
                    // attempt.
                    loopNumber = 0;

                    string[] splitList;
                    try
                    {
                        // The template client.ovpn is read from the source folder with sharing
                        // allowed, and the copy in the app directory is deleted so the new file is
                        // written from empty.
                        using (FileStream fs = new FileStream(MoveFiles.strSource+ "\\client.ovpn", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                        using (StreamReader sr = new StreamReader(fs))
                        {
                            string contents = sr.ReadToEnd();
                            // Splitting on "\r\n" keeps template lines separate only where they
                            // end in CRLF; a line ending in a bare "\n" stays joined to the next
                            // one.
                            splitList = Regex.Split(contents, "\r\n");
                            sr.Dispose();
                            if (File.Exists(HelperFunctions.PrivatiseAppDirectory + "\\client.ovpn"))
                            {
                                File.Delete(HelperFunctions.PrivatiseAppDirectory + "\\client.ovpn");
                            }
                        fs.Close();
                        }

                        using (FileStream fs = new FileStream(HelperFunctions.PrivatiseAppDirectory + "\\client.ovpn", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                        using (StreamWriter sr = new StreamWriter(fs))
                        {
                            // Template lines are matched by substring and replaced whole; a
                            // replacement may hold several lines joined with Environment.NewLine
                            // and is still written as one entry.
                            for (int i = 0; i < splitList.Length; i++)
                            {
                                // Points the credential directive at username.txt, which
                                // startOpenVPN prepared and rewrote above.
                                if (splitList[i].Contains("auth-user-pass login.conf"))
                                {
                                    splitList[i] = "auth-user-pass username.txt";
                                }
                                // Without wintun, the driver directive is blanked but still
                                // written as an empty line.
                                if (HelperFunctions.wintun == false)
                                {
                                    if (splitList[i].Contains("windows-driver wintun"))
                                    {
                                        splitList[i] = "";
                                    }
                                }
                                if (HelperFunctions.isServer || HelperFunctions.classicSplit)
                                {
                                    if (splitList[i].Contains("remote "))
                                    {
                                        if (HelperFunctions.useTCP)
                                        {
                                            splitList[i] = "remote " + ip + " 443";
                                        }
                                        else
                                        {
                                            splitList[i] = "remote " + ip + " 1194";
                                        }
                                    }
                                    else if (splitList[i].Contains("proto"))
                                    {
                                        // Because this is an else-if branch, a line already
                                        // matched as a remote line is never also rewritten as a
                                        // proto line; any other line containing "proto" becomes
                                        // "proto tcp" or "proto udp".
                                        if (HelperFunctions.useTCP)
                                        {
                                            splitList[i] = "proto tcp";
                                        }
                                        else
                                        {
                                            splitList[i] = "proto udp";
                                        }
                                    }
                                    else if (splitList[i].Contains("block-outside-dns"))
                                    {
                                        // In this mode the block-outside-dns line becomes routing
                                        // directives that ignore the server's pushed
                                        // redirect-gateway and routes and allow recursive routing.
                                        // dnsOnly false also ignores pushed DNS options, and
                                        // blockLocal adds "redirect-gateway def1 block-local".
                                        if (HelperFunctions.dnsOnly == true)
                                        {
                                            if (HelperFunctions.blockLocal == true)
                                            {
                                                splitList[i] = "pull-filter ignore redirect-gateway" + Environment.NewLine + "allow-recursive-routing" + Environment.NewLine + "pull-filter ignore \"route \" " + Environment.NewLine + "redirect-gateway def1 block-local";
                                            }
                                            else
                                            {
                                                splitList[i] = "pull-filter ignore redirect-gateway" + Environment.NewLine + Environment.NewLine + "allow-recursive-routing" + Environment.NewLine + "pull-filter ignore \"route \" ";
                                            }
                                        }
                                        else
                                        {
                                            if (HelperFunctions.blockLocal == true)
                                            {
                                                splitList[i] = "pull-filter ignore redirect-gateway" + Environment.NewLine + "pull-filter ignore \"dhcp-option DNS\" " + Environment.NewLine + "allow-recursive-routing" + Environment.NewLine + "pull-filter ignore \"route \" " + Environment.NewLine + "redirect-gateway def1 block-local";
                                            }
                                            else
                                            {
                                                splitList[i] = "pull-filter ignore redirect-gateway" + Environment.NewLine + "pull-filter ignore \"dhcp-option DNS\" " + Environment.NewLine + "allow-recursive-routing" + Environment.NewLine + "pull-filter ignore \"route \" ";
                                            }
                                        }
                                    }

                                }
                                else
                                {
                                    // Outside server and classic-split mode, the block-outside-dns
                                    // line is kept unchanged, and the block-local redirect is
                                    // appended right after the remote line instead.
                                    if (splitList[i].Contains("remote "))
                                    {
                                        if (HelperFunctions.useTCP)
                                        {
                                            if (HelperFunctions.blockLocal == true)
                                            {
                                                splitList[i] = "remote " + ip + " 443" + Environment.NewLine + "redirect-gateway def1 block-local";
                                            }
                                            else
                                            {
                                                splitList[i] = "remote " + ip + " 443";
                                            }
                                        }
                                        else
                                        {
                                            if (HelperFunctions.blockLocal == true)
                                            {
                                                splitList[i] = "remote " + ip + " 1194" + Environment.NewLine + "redirect-gateway def1 block-local";
                                            }
                                            else
                                            {
                                                splitList[i] = "remote " + ip + " 1194";
                                            }
                                        }
                                    }
                                    else if (splitList[i].Contains("proto"))
                                    {
                                        if (HelperFunctions.useTCP)
                                        {
                                            splitList[i] = "proto tcp";
                                        }
                                        else
                                        {
                                            splitList[i] = "proto udp";
                                        }
                                    }

                                }
                                // Each template line is written exactly once, in its replaced form
                                // when one of the rules above matched.
                                sr.WriteLine(splitList[i]);

                            }
                            // Outside server mode, the lines of HelperFunctions.splitList are
                            // appended after the template, with the stream moved to its end after
                            // each one.
                            if (!HelperFunctions.isServer)
                            {
                                foreach (var text in HelperFunctions.splitList)
                                {
                                    sr.WriteLine(text);
                                    sr.BaseStream.Seek(0, SeekOrigin.End);
                                }
                            }
                                sr.Close();
                        }
                        Console.WriteLine("worked");
                        PrivatiseLog.Write("Connecting to OpenVPN Service");
                        try
                        {
                            // The service is started only if it reports Stopped. A failure to
                            // start is logged and clears startingOpenVPN, but execution still
                            // continues to the management step below.
                            controller.Refresh();
                            Console.WriteLine(controller.Status.ToString());
                            if (controller.Status == ServiceControllerStatus.Stopped)
                            {
                                PrivatiseLog.Write("launching service");
                                controller.Start();
                                controller.WaitForStatus(ServiceControllerStatus.Running);
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("failed to start service: " + e);
                            startingOpenVPN = false;
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure while reading or writing the config stops the VPN and returns
                        // before any management connection or log copy.
                        Console.WriteLine("broken");
                        PrivatiseLog.Write("Error connecting to OpenVPN Service: " + e);
                        stopOpenVPN();
                        startingOpenVPN = false;
                        return;
                    }
                    PrivatiseLog.Write("OpenVPN service started successfully");
                    
                    // The named stopIP6 command is sent once the VPN service has been handled,
                    // before the connection result is known.
                    ip6Controller.ExecuteCommand((int)ServiceMethods.stopIP6);
                    PrivatiseLog.Write("From Wake Up: " + wakeUp);
                    // This blocks until getState ends, which is at most 200 polls of about 300 ms
                    // each, so roughly a minute.
                    connectToManagementInterface();
                    // Each attempt's client.log is appended to client-append.log; sharing
                    // ReadWrite lets the copy read while the service may still be writing, and
                    // FileMode.Append creates the target when it is missing.
                    if (File.Exists(MoveFiles.strDest + "\\client.log"))
                    {
                        using (FileStream SourceStream = File.Open(MoveFiles.strDest + "\\client.log", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            using (FileStream DestinationStream = new FileStream(MoveFiles.strDest + "\\client-append.log", FileMode.Append))
                                SourceStream.CopyTo(DestinationStream);
                        }
                    }
                    
                    try
                    {
                        if (trySecureTCP == true)
                        {
                            File.WriteAllText(HelperFunctions.PrivatiseAppDirectory + "\\nasGateway.txt", "10.9.0.1");
                        }
                        else
                        {
                            File.WriteAllText(HelperFunctions.PrivatiseAppDirectory + "\\nasGateway.txt", "10.8.0.1");
                        }
                    }
                    catch (Exception e)
                    {
                        PrivatiseLog.Write("something went wrong execiting ip6 controller " + e);
                    }
                    CheckNetwork.checkNetworks();
                    // dnsEnabled is compared as the string "true"; command 134 is then sent on a
                    // background task that nothing waits for.
                    if (HelperFunctions.dnsEnabled == "true")
                    {
                        Task.Factory.StartNew(() =>
                        {
                            ip6Controller.ExecuteCommand(134);
                        });
                    }
                    // Cleared on every path that reaches this point, including ones where
                    // connectToManagementInterface has already stopped the tunnel.
                    startingOpenVPN = false;
            }
        }
        /// <summary>
        /// Brings up the WireGuard tunnel: it waits for the install files, makes sure a config and
        /// a non-empty public key exist, registers the key with the server, then sends command 139
        /// and runs "wg" up to three times until output shows the tunnel. Failing key registration
        /// falls back to OpenVPN mode.
        /// </summary>
        public static void startWireGuard() 
        {
            Console.WriteLine("STARTING WIREGUARD");
            try
            {
                startingWireGuard = true;
                stoppingOpenVPN = false;
                startingOpenVPN = true;
                // %ProgramW6432% expands to the 64-bit Program Files folder even in a 32-bit
                // process, which is where wireguard.exe is looked for.
                string programFilesx64 = Environment.ExpandEnvironmentVariables("%ProgramW6432%");
                // This loop has no upper bound: while any of the three files is missing, it
                // re-shows the installing status and checks again every 15 seconds.
                while (((File.Exists(MoveFiles.strDest + "\\wireguard_public.key") == false) || (File.Exists(programFilesx64 + "\\WireGuard\\wireguard.exe") == false)) || (File.Exists(MoveFiles.strDest + "\\privatisewg.msi") == false))
                {
                    Storyboard sb = MainWindow.AppWindow.FindResource("AnimationStory") as Storyboard;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        sb.Begin(MainWindow.AppWindow.mainButton, true);
                        MainWindow.connectionStatus = "connecting";
                        MainWindow.AppWindow.statusText.Text = "Installing PrivatiseZ...";
                        MainWindow.AppWindow.largeLogo.Source = new BitmapImage(new Uri(HelperFunctions.logoYellow));
                        MainWindow.AppWindow.Icon = new BitmapImage(new Uri("pack://application:,,/images/PrivatiseYellow.ico"));
                        Console.WriteLine(MainWindow.connectionStatus);
                    });
                    HelperFunctions.createOrChangeTrayIcon("pack://application:,,/images/PrivatiseYellow.ico");
                    Thread.Sleep(15000);
                }
                try
                {
                    // The config is written only if missing, and an empty public key file makes
                    // both key files be deleted and new keys fetched; errors here are only logged.
                    if (File.Exists(MoveFiles.strDest + "\\wireguard.conf") == false)
                    {
                        HelperFunctions.writeNewWireguardConf();
                    }
                    long publicKeyLength = new System.IO.FileInfo(@"C:\ProgramData\Privatise\wireguard_public.key").Length;
                    if (publicKeyLength == 0)
                    {
                        File.Delete(@"C:\ProgramData\Privatise\wireguard_public.key");
                        File.Delete(@"C:\ProgramData\Privatise\wireguard_private.key");
                        HelperFunctions.getKeys();
                    }
                }
                catch(Exception e)
                {
                    PrivatiseLog.Write("something went wrong trying to get public key length " + e);
                }
                // The config is written again unconditionally, so it reflects any keys that were
                // just regenerated.
                HelperFunctions.writeNewWireguardConf();
                int y = 0;
                // addPublicToServer is tried at most twice, 2 seconds apart, and only while
                // wireguardKeysReady is still false.
                while((HelperFunctions.wireguardKeysReady == false) && y < 2)
                {
                    HelperFunctions.addPublicToServer();
                    Thread.Sleep(2000);
                    PrivatiseLog.Write("Something went wrong adding keys");
                    y += 1;
                }
                // Clears the wireguard flag so later connects take the OpenVPN path, stops this
                // start and reloads the server list.
                if (HelperFunctions.wireguardKeysReady == false)
                {
                    PrivatiseLog.Write("public key can't be added to wireguard using OpenVPN instead");
                    HelperFunctions.wireguard = false;
                    startingOpenVPN = false;
                    stopWireGuard();
                    ServerList.getServerList(false);
                    return;
                }


                Storyboard sbStart = MainWindow.AppWindow.FindResource("AnimationStory") as Storyboard;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    sbStart.Begin(MainWindow.AppWindow.mainButton, true);
                    MainWindow.connectionStatus = "connecting";
                    MainWindow.AppWindow.statusText.Text = "Enabling Secure Connection";
                    MainWindow.AppWindow.largeLogo.Source = new BitmapImage(new Uri(HelperFunctions.logoYellow));
                    MainWindow.AppWindow.Icon = new BitmapImage(new Uri("pack://application:,,/images/PrivatiseYellow.ico"));
                    Console.WriteLine(MainWindow.connectionStatus);
                });
                HelperFunctions.createOrChangeTrayIcon("pack://application:,,/images/PrivatiseYellow.ico");



                PrivatiseLog.Write("Starting wireguard");
                // Records the address from HelperFunctions.ROCIP as the current one for this
                // WireGuard session.
                currentIP = HelperFunctions.ROCIP;

                bool tunnelUp = false;
                // The counter is advanced inside the body. With no output, each pass adds 1 and
                // sleeps 2 s, so three silent passes leave tunnelUp false. Output on stdout sets i
                // to 3, then adds 1 to reach 4 and still sleeps before exiting; output on stderr
                // exits with no sleep.
                for (int i = 0; i < 3; )
                {
                    try
                    {
                        // A failure of command 139 is only logged, and the wg check below still
                        // runs for that pass.
                        ip6Controller.ExecuteCommand(139);
                    }
                    catch (Exception e)
                    {
                        PrivatiseLog.Write("Something went wrong installing wireguard tunnel " + e);
                    }
                    Process wgProcess = new Process();
                    ProcessStartInfo wgInfo = new ProcessStartInfo();
                    wgInfo.UseShellExecute = false;
                    wgInfo.CreateNoWindow = true;
                    wgInfo.RedirectStandardError = true;
                    wgInfo.RedirectStandardOutput = true;
                    wgInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    // "wg" is run through cmd.exe with no window, and both of its output streams
                    // are captured so that they can be tested for text.
                    wgInfo.FileName = "CMD.exe";
                    wgInfo.Arguments = "/c wg";
                    wgProcess.StartInfo = wgInfo;
                    wgProcess.Start();

                    string errorString;
                    if (wgProcess.StandardError != null)
                    {
                        errorString = wgProcess.StandardError.ReadToEnd().Trim();
                    }
                    else
                    {
                        errorString = "";
                    }
                    string outputString;
                    if (wgProcess.StandardOutput != null)
                    {
                        outputString = wgProcess.StandardOutput.ReadToEnd().Trim();
                    }
                    else
                    {
                        outputString = "";
                    }
                    Console.WriteLine(errorString.Length);
                    // Any text on stderr also counts as the tunnel being up; its content is not
                    // inspected.
                    if (errorString.Length > 0)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            MainWindow.AppWindow.setMainButtonSuccess();
                        });
                        tunnelUp = true;
                        i = 3;
                    } else
                    {
                        if (outputString.Length > 0)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                MainWindow.AppWindow.setMainButtonSuccess();
                            });
                            tunnelUp = true;
                            i = 3;
                        }
                        i += 1;
                        Thread.Sleep(2000);
                    }
                }
                // When no pass produced output, the tunnel is torn down and the method returns,
                // which skips the stopIP6 command at the end.
                if (!tunnelUp)
                {
                    PrivatiseLog.Write("Privatise over WireGuard did not come up");
                    stopWireGuard();
                    return;
                }
                PrivatiseLog.Write("Initiated Privatise over WireGuard Connection: ");
                // Success marks the VPN on and clears both start flags; the main button was
                // already set to success inside the loop.
                VpnOn = true;
                startingOpenVPN = false;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    MainWindow.AppWindow.setMainButtonSuccess();
                });
                startingWireGuard = false;
                startingOpenVPN = false;

            }
            catch (Exception e)
            {
                // Any exception clears the start flags and then falls through to the stopIP6
                // command below.
                startingWireGuard = false;
                startingOpenVPN = false;
                PrivatiseLog.Write("Problem starting Privatise Guard: " + e);
            }
            // Sent after a tunnel came up or the start threw; the returns above skip it.
            try
            {
                PrivatiseLog.Write("stopping IP6");
                ip6Controller.ExecuteCommand((int)ServiceMethods.stopIP6);
                
            }
            catch (Exception e)
            {
                PrivatiseLog.Write("Problem stoppping ip6: " + e);
            }
        }

        /// <summary>
        /// Tears down the WireGuard tunnel. value true leaves startingOpenVPN and startingWireGuard
        /// as they are. The ip6 service is first brought to Running the same way startOpenVPN does,
        /// then command 140 is sent, and command 131 follows along with the disconnected UI.
        /// </summary>
        public static void stopWireGuard(bool value = false)
        {
            VpnOn = false;
            stoppingOpenVPN = true;
            if (value == false)
            {
                startingOpenVPN = false;
                startingWireGuard = false;
            }
            // The two steps have separate try blocks, so a failure to start the service or send
            // command 140 still lets command 131 and the UI reset run.
            try
            {
                ip6Controller.Refresh();
                if (ip6Controller.Status == ServiceControllerStatus.Running)
                {

                }
                else
                {
                    if (ip6Controller.Status != ServiceControllerStatus.StartPending)
                    {
                        ip6Controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        ip6Controller.Start(argArray);
                    }
                    ip6Controller.WaitForStatus(ServiceControllerStatus.Running);
                }
                // Command 140 is sent only after the service is Running, because ExecuteCommand
                // needs a running service to accept it.
                ip6Controller.ExecuteCommand(140);
            }
            catch (Exception e)
            {
                PrivatiseLog.Write("something went wrong stopping WireGuard:" + e);
            }
            try
            {
                ip6Controller.ExecuteCommand(131); 
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MainWindow.AppWindow.OpenVPNDisconnectedGUI();
                });
            }
            catch (Exception e)
            {
                PrivatiseLog.Write("Something went wrong starting ip6: " + e);
            }
            // Cleared on every path, because both blocks above catch their own exceptions.
            stoppingOpenVPN = false;
        }
        /// <summary>
        /// Watches a live connection by blocking the caller and checking every 500 ms: first
        /// through the management interface while one exists, then through the client log. It
        /// returns once VpnOn turns false.
        /// </summary>
        public static void checkOpenVPN()
        {
            PrivatiseLog.Write("checking state");
            // If noInterface becomes true while VpnOn stays true, this loop ends and the log-based
            // loop below takes over.
            while (VpnOn == true && noInterface == false)
            {
                try
                {
                    PrivatiseLog.Write("Interface enabled");
                    CheckVPN.checkVPNWithInterface();
                    Thread.Sleep(500);
                }
                catch (Exception e)
                {
                    // Any exception from the interface check is taken as a lost connection and
                    // stops the VPN once, guarded by VpnOn.
                    PrivatiseLog.Write("Something went wrong --Can't Connect to Management Interface. Shutting Down OpenVPN:" + e);
                    if (VpnOn == true)
                    {
                        stopOpenVPN();
                        VpnOn = false;
                    }
                }
            }
            // & on two bools gives the same result as && here; the loop runs only while the VPN is
            // on and no management interface is in use.
            while (VpnOn == true & noInterface == true)
            {
                try
                {
                    // A false result from the log check stops the VPN and clears VpnOn, which ends
                    // this loop.
                    if(CheckVPN.checkVPNWithLogs() == false)
                    {
                        PrivatiseLog.Write("Interface disabled");
                        PrivatiseLog.Write("openvpn not enabled in logs");
                        stopOpenVPN();
                        VpnOn = false;
                    }
                    Thread.Sleep(500);
                }
                catch (Exception e)
                {
                    // An exception is only logged and the loop goes straight to the next check,
                    // without the 500 ms pause.
                    PrivatiseLog.Write("Problem calling check VPN with logs(CheckVPN.checkVPNWithLogs) from OpenVPNController.checkOpenVPN: " + e);
                }
            }
        }
        /// <summary>
        /// Waits for the start result and reacts to it. A failed start is retried after a wake-up
        /// and stopped otherwise; a successful start resets the counters, restores the location
        /// colours and makes sure the ip6 service is running.
        /// </summary>
        public static void connectToManagementInterface()
        {
            PrivatiseLog.Write("No Interface: " + noInterface);
            try
            {
                
                // getState contains no await, so its whole polling loop runs on this thread and
                // Result reads a task that has already completed.
                Task<bool> resultGet = getState();
                bool getResult = resultGet.Result;

                PrivatiseLog.Write("Connecting to OpenVPN");
                // After a wake-up, the start is retried up to two more times, 2 seconds apart, by
                // re-entering startOpenVPN with wakeUp true, which reports its own result. The
                // third failure stops the tunnel, asks the user to check connectivity and resets
                // wakeUpTries.
                if (getResult == false && fromWakeUp == true)
                {
                        if (wakeUpTries < 2)
                        {
                            wakeUpTries++;
                            System.Threading.Thread.Sleep(2000);
                            // Re-entering startOpenVPN with wakeUp true reaches this method again,
                            // so up to three attempts nest on the same call stack.
                            startOpenVPN(ServerList.bestServer.ip, false, false, true);
                            return;
                        } else
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // This runs on the UI thread, and the Dispatcher.Invoke calls
                                // inside stopOpenVPN run inline when they are made from the
                                // dispatcher thread.
                                stopOpenVPN();
                                MainWindow.AppWindow.statusText.Text = "Please Check Internet Connectivity";
                                wakeUpTries = 0;
                            });
                            return;
                        }
                }
                // Together with the two checks around it, every false result either retries or
                // stops, so the code below runs only after a successful start.
                if (getResult == false && trySecureTCP == false && fromWakeUp == false)
                {
                    stopOpenVPN();
                    
                    return;
                }
                if (getResult == false && trySecureTCP == true)
                {
                    stopOpenVPN();
                    return;
                }

                // A successful connection resets the try counter and ends the starting state.
                connectionTries = 0;
                startingOpenVPN = false;

                try
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MainWindow.AppWindow.globeBorder.Background = new SolidColorBrush(Colors.White);
                        MainWindow.AppWindow.locationBorder.Background = new SolidColorBrush(Colors.White);
                    });
                    // Brings the ip6 service to a running state: a stopped one is started, and a
                    // pending one is waited on with no timeout.
                    ip6Controller.Refresh();
                    if (ip6Controller.Status == ServiceControllerStatus.Running)
                    {

                    }
                    else if (ip6Controller.Status == ServiceControllerStatus.Stopped)
                    {
                        ip6Controller.Start();
                    }
                    else if (ip6Controller.Status == ServiceControllerStatus.StartPending)
                    {
                        ip6Controller.WaitForStatus(ServiceControllerStatus.Running);
                    }
                    else if (ip6Controller.Status == ServiceControllerStatus.StopPending)
                    {
                        ip6Controller.WaitForStatus(ServiceControllerStatus.Stopped);
                        ip6Controller.Start();
                    }
                }
                catch (Exception e)
                {
                    PrivatiseLog.Write("Something went wrong with setting the background to white in openvpncontroller.connecttomanagementinterface: " + e);
                }
                // Sent after the ip6 service has been brought up, so that the command reaches a
                // running service.
                ip6Controller.ExecuteCommand((int)ServiceMethods.stopIP6);

            }
            catch (Exception e)
            {
                // Before ten tries, and while no stop is running, an exception here is swallowed
                // and the VPN is left as it is.
                if (connectionTries >= 10 || stoppingOpenVPN == true)
                {
                    PrivatiseLog.Write("Failed to connect to OpenVPN management interface. No more attempts " + e);
                    connectionTries = 0;
                    stopOpenVPN();
                }
            }
            // Reached after a successful start and after the catch above, but never after the
            // early returns for a failed start.
            HelperFunctions._notifyIcon.ShowBalloonTip(5000, "Your Connection is Now Encrypted", "Privatise Cloud Based Network Security is protecting you against DNS Hijacking, Snooping & Network based attacks.", ToolTipIcon.Info);
        }
        /// <summary>
        /// Tears down the connection: commands 150 and 146 are always sent first, then the
        /// WireGuard or OpenVPN path runs. value true keeps the starting flags as they are, and it
        /// is passed on to stopWireGuard.
        /// </summary>
        public static void stopOpenVPN(bool value = false, bool exit = false)
        {           
            try
            {
                ip6Controller.ExecuteCommand(150);
                ip6Controller.ExecuteCommand(146);
            }
            catch (Exception e)
            {
                PrivatiseLog.Write("problem killing Privatise Service: " + e);
            }
            if (HelperFunctions.wireguard == true)
            {
                if (value == true)
                {
                    stopWireGuard(true);
                }
                else {
                    stopWireGuard();
                }
            }
            else
            { 
            VpnOn = false;
            stoppingOpenVPN = true;
            // With value true, startingOpenVPN keeps its current value through the stop.
            if (value == false)
            {
                startingOpenVPN = false;
            }


            try
            {
                // The disconnected UI is shown before the service is stopped, so the window
                // changes at once while the stop finishes in the background.
                Application.Current.Dispatcher.Invoke(new Action(() => { MainWindow.AppWindow.OpenVPNDisconnectedGUI(); }));

                controller.Refresh();
                    try
                    {
                        ip6Controller.Refresh();
                        // A running ip6 service receives command 131 on a background thread, so
                        // this method does not wait for it.
                        if (ip6Controller.Status == ServiceControllerStatus.Running)
                        {
                            var threadStop = new Thread(() =>
                            {
                                Thread.CurrentThread.IsBackground = true;
                                try
                                {
                                    ip6Controller.Refresh();
                                    ip6Controller.ExecuteCommand(131);
                                }
                                catch (Exception e)
                                {
                                    PrivatiseLog.Write("Couldn't turn on IP6: " + e);
                                }
                            });
                            threadStop.Start();
                        }
                    }
                    catch(Exception e)
                    {
                        PrivatiseLog.Write("Something went restarting IP6: "+e);
                    }

                    // Stop runs on a background thread, so this method does not wait for the
                    // service to stop. Command 131 is sent right away here and again 10 seconds
                    // later, which with the send above makes up to three sends.
                    if (controller.Status == ServiceControllerStatus.Running)
                    {
                        VpnOn = false;
                        
                        var threadStop = new Thread(() =>
                        {
                            Thread.CurrentThread.IsBackground = true;
                            controller.Stop();
                        });
                        threadStop.Start();
                        var threadStart = new Thread(() =>
                        {
                            Thread.CurrentThread.IsBackground = true;
                            Thread.Sleep(10000);
                            try
                            {
                                ip6Controller.Refresh();
                                ip6Controller.ExecuteCommand(131);
                            }
                            catch (Exception e)
                            {
                                PrivatiseLog.Write("Couldn't turn on IP6: " + e);
                            }
                        });
                        threadStart.Start();
                        ip6Controller.Refresh();
                        ip6Controller.ExecuteCommand(131);
                        // The client log is appended to client-append.log, as at the end of
                        // startOpenVPN.
                        if (File.Exists(MoveFiles.strDest + "\\client.log"))
                        {
                            using (FileStream SourceStream = File.Open(MoveFiles.strDest + "\\client.log", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                using (FileStream DestinationStream = new FileStream(MoveFiles.strDest + "\\client-append.log", FileMode.Append))
                                    SourceStream.CopyTo(DestinationStream);
                            }
                        }
                    }
                    // A service that is still starting is waited on until Running and then
                    // stopped, with both waits blocking and having no timeout.
                    if (controller.Status == ServiceControllerStatus.StartPending)
                    {
                        controller.WaitForStatus(ServiceControllerStatus.Running);
                        controller.Stop();
                        controller.WaitForStatus(ServiceControllerStatus.Stopped);
                    }

                    stoppingOpenVPN = false;
                }
                catch (Exception e)
                {
                    // A failure in the stop sequence returns before the backgrounds are reset and
                    // before the tray icon is updated.
                    Console.WriteLine("failed to stop service: " + e);
                    stoppingOpenVPN = false;
                    return;
                }

            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MainWindow.AppWindow.globeBorder.Background = new SolidColorBrush(Colors.White);
                    MainWindow.AppWindow.locationBorder.Background = new SolidColorBrush(Colors.White);
                });
            }
            catch (Exception e)
            {
                PrivatiseLog.Write("Something went wrong with setting the background to white in openvpncontroller.stopopenvpn: " + e);
            }

            // The tray icon is updated last, after the backgrounds, and only on the OpenVPN path.
            HelperFunctions.updateTrayIcon();
            }
            
        }

        /// <summary>
        /// Sends a SIGTERM request over the management connection; an exception, including the one
        /// raised when no connection was ever made, is only printed.
        /// </summary>
        public static void killTelnet()
        {
            try
            {
                client.WriteLine("signal SIGTERM");

            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
        /// <summary>
        /// Polls the app directory's client.log every 300 ms until it contains "Initialization
        /// Sequence Completed", which returns true and marks the VPN on. The poll limit, or any
        /// read error, returns false; a read error also stops the VPN.
        /// </summary>
        public async static Task<bool> getState()
        {
            bool loop = true;
            try
            {
                // The management connection is opened only when noInterface is false; a failure to
                // connect switches the method to log-only mode.
                if (noInterface == false)
                {
                    client = new TelnetConnection("127.0.0.1", 23000);

                    client.WriteLine("state on");
                }

            }
            catch (Exception e)
            {
                PrivatiseLog.Write("unable to connect to localhost -- consider checking FIREWALL: " + e);
                noInterface = true;
            }
            while (loop == true)
            {
                loopNumber++;
                // Both checks end in the same way, so the limit is 200 polls whatever trySecureTCP
                // is; starting from 0, that is about 60 seconds of 300 ms sleeps.
                if(loopNumber >= 200 && trySecureTCP == false)
                {
                    startingOpenVPN = false;
                    loop = false;
                    VpnOn = false;
                    PrivatiseLog.Write("loop number error. Loopnumber: " + loopNumber.ToString());
                    return false;
                }
                if ((loopNumber >= 200))
                {
                    startingOpenVPN = false;

                    loop = false;
                    VpnOn = false;
                    PrivatiseLog.Write("loop number error. Loopnumber: " + loopNumber.ToString());
                    return false;
                }
                try
                {
                    // OpenOrCreate creates an empty log when none exists yet, so an early poll
                    // finds no marker instead of throwing; the whole file is read on each poll.
                    using (FileStream fs = new FileStream(HelperFunctions.PrivatiseAppDirectory + "\\client.log", FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        string contents = sr.ReadToEnd();
                        if (contents.Contains("Initialization Sequence Completed"))
                        {
                            // Success resets loopNumber and clears both the starting and stopping
                            // flags before the method returns true.
                            VpnOn = true;
                            sr.Dispose();
                            loopNumber = 0;
                            PrivatiseLog.Write("Successfully connected to OpenVPN");
                            loop = false;
                            
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                MainWindow.AppWindow.setMainButtonSuccess();
                            });
                            sr.Dispose();

                            startingOpenVPN = false;
                            stoppingOpenVPN = false;
                            return true;
                        }
                    }
                }
                catch (Exception e)
                {
                    // A read error resets the counter, marks the VPN off and stops it, so no retry
                    // follows on this path.
                    PrivatiseLog.Write("cant read interface " + e);
                    VpnOn = false;
                    loopNumber = 0;
                    PrivatiseLog.Write("VPN Disconnected. Something went wrong");
                    loop = false;
                    stopOpenVPN();
                    return false;

                }
                System.Threading.Thread.Sleep(300);
            }
            return true;

        }

        /// <summary>
        /// Sends only the named stopIP6 command to the ip6 service.
        /// </summary>
        public static void renewIP()
        {
            ip6Controller.ExecuteCommand((int)ServiceMethods.stopIP6);
        }
    }
}
