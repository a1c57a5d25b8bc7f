/*
 * Runs the WPF startup sequence for a VPN client. A named mutex stops a second copy, then a
 * username file in the app-data folder and the TEAMID/PARTNERID values under the 64-bit HKLM
 * OpenVPN key decide between registering the device, showing a PIN window, or continuing the
 * normal start. The normal start loads user, trusted-IP and MFA state into HelperFunctions
 * statics, reads the CPU id over WMI, migrates settings, copies files on a background thread, and
 * starts or restarts the service behind ip6Controller with OpenVPNController.argArray. It then
 * opens an MFA window or prepares the main session, with most steps logging their own exceptions
 * so later steps still run.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.ServiceProcess;
using System.Threading;
using System.Windows;

namespace BelteVia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public string currentBSSID;
        public static int nameNumber;
        /// <summary>
        /// Controller for the PrivatiseIP6Service service on the local machine, created when the
        /// class is first used; OnStartup refreshes, restarts and sends custom commands through it.
        /// </summary>
        public static ServiceController ip6Controller = new ServiceController("PrivatiseIP6Service", System.Environment.MachineName);
        /// <summary>
        /// Opens HKLM in the 64-bit view, so the OpenVPN key is read from the 64-bit hive even when
        /// the process itself runs as 32-bit.
        /// </summary>
        public static RegistryKey regKeySpecific = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        /// <summary>
        /// Read-only handle to SOFTWARE\OpenVPN; OpenSubKey gives null when that key does not
        /// exist.
        /// </summary>
        public static RegistryKey ovpnDir = regKeySpecific.OpenSubKey(@"SOFTWARE\OpenVPN", false);
        public static string thisUsername = Environment.UserName;

        /// <summary>
        /// The current process is always in the list and in its own session, so the result is true
        /// exactly when more than one process of this name exists, counted across all sessions.
        /// </summary>
        public static bool ApplicationIsAlreadyRunning()
        {
            var currentSessionId = Process.GetCurrentProcess().SessionId;
            bool isActive = false;
            string currentProcName = Process.GetCurrentProcess().ProcessName;
            Process[] anotherInstance = Process.GetProcessesByName(currentProcName);
            foreach (Process process in anotherInstance)
            {
                if (process.SessionId == currentSessionId && anotherInstance.Length > 1) isActive = true;
            }
            return isActive;
        }

        /// <summary>
        /// Kept in a static field for the app's lifetime so the object is not collected, which
        /// would close its handle and release the named mutex.
        /// </summary>
        private static Mutex mutex = null;
        
        protected override void OnStartup(StartupEventArgs e)
        {

            try
            {
                bool createdNew;
                // Requests initial ownership of the named mutex; createdNew is false when another
                // process already made it, so that copy shuts down before touching any other
                // state.
                mutex = new Mutex(true, "PrivatiseMutex", out createdNew);
                if (!createdNew)
                {
                    Console.WriteLine("already exists");
                    // App is already running! Exiting the application  
                    Application.Current.Shutdown();
                    return;
                }
            }
            catch (Exception ex)
            {
                // If creating the mutex throws, the error is only logged and startup continues
                // without the single-instance check.
                PrivatiseLog.Write("something went wrong preventing multiple processes on user " + ex);
            }


            // OR-ing adds TLS 1.2 while keeping any protocols already enabled for requests made
            // through ServicePointManager.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            HelperFunctions.GetMacAddress();
            HelperFunctions.PrivatiseAppDirExists();


            // Starts with a backslash because it is appended directly to MoveFiles.strDest.
            string fileName = @"\username.txt";

            Console.WriteLine("test");

            HelperFunctions.PrivatiseURL = "https://users.vpnclient.example";
            

            BelteVia.Properties.Settings.Default.Reload();
            // The setting is a string; only the exact text "true" enables checkTrusted, so "True"
            // or an empty value leaves it false.
            if (BelteVia.Properties.Settings.Default.checkTrusted == "true")
            {
                HelperFunctions.checkTrusted = true;
            }
            else
            {
                HelperFunctions.checkTrusted = false;
            }

            // Does the username file exist in the app data folder?
            if (!File.Exists(MoveFiles.strDest + fileName))
            {
                Console.WriteLine("nofile");
                // get teamid and partnerid which be present if downloaded msi from partner 
                object teamIDFile = ovpnDir.GetValue("TEAMID");
                // Only TEAMID is tested for null; a missing PARTNERID gives a null partnerId,
                // which differs from "Default" and so leads to AddDevice.
                object partnerIDFile = ovpnDir.GetValue("PARTNERID");
                Console.WriteLine("test");
                // is there a record of one in the registry?
                if (teamIDFile != null)
                {
                    // Both TEAMID and PARTNERID are in the installation due to partner installations

                    string teamId = teamIDFile as string;
                    string partnerId = partnerIDFile as string;

                    // Registration needs both ids to differ from the literal "Default"; otherwise
                    // the PIN window is shown. Both branches return, skipping base.OnStartup,
                    // InitializeComponent and everything below.
                    if (teamId != "Default" && partnerId != "Default")
                    {
                        try
                        {
                            HelperFunctions.AddDevice(teamId, partnerId);

                        }
                        catch (Exception ex)
                        {
                            PrivatiseLog.Write("Something went wrong trying to call add device: " + ex);
                        }

                        return;
                    }
                    else
                    {
                        Console.WriteLine("default");
                        // No partner information is present, so the computer has no username text file and needs a new one

                        try
                        {
                            Pin pinWindow = new Pin();
                            pinWindow.Show();
                            if (pinWindow.WindowState == WindowState.Minimized)
                            {
                                pinWindow.WindowState = WindowState.Normal;
                            }
                            // Setting Topmost to true then false brings the window to the front
                            // without leaving it pinned above other windows.
                            pinWindow.Topmost = true;
                            pinWindow.Topmost = false;
                            pinWindow.Focus();


                        }
                        catch (Exception ex)
                        {
                            PrivatiseLog.Write("PIN not showing: " + ex);
                        }

                        return;

                    }

                }


            }
            // Reached when the username file exists, or when it is missing and no TEAMID value is
            // stored.
            HelperFunctions.getUsernameAndDevicename();
            HelperFunctions.checkTrustedIPs();
            HelperFunctions.checkMFA();
            Console.WriteLine(HelperFunctions.requireMFA);
            Console.WriteLine(HelperFunctions.emailExists);
            // certsComplete is set only when both the username file and client.key are in the
            // app-data folder; nothing here resets it to false.
            if (File.Exists(MoveFiles.strDest + fileName) && File.Exists(MoveFiles.strDest + "\\client.key"))
            {
                HelperFunctions.certsComplete = true;
            }


            base.OnStartup(e);

            // Takes the ProcessorId of the first Win32_processor instance only; the break stops
            // after one even on machines with several processors.
            ManagementClass mClass = new ManagementClass("win32_processor");
            ManagementObjectCollection moCollection = mClass.GetInstances();
            foreach (ManagementObject processor in moCollection)
            {
                HelperFunctions.cpuInfo = processor.Properties["processorID"].Value.ToString();
                break;
            }
            Console.WriteLine(HelperFunctions.cpuInfo);

            // When the flag is set, Upgrade copies values from an earlier version's user settings,
            // then the flag is cleared and saved so later starts skip this.
            if (BelteVia.Properties.Settings.Default.upgradeRequired)
            {
                BelteVia.Properties.Settings.Default.Upgrade();
                BelteVia.Properties.Settings.Default.upgradeRequired = false;
                BelteVia.Properties.Settings.Default.Save();
            }

            try
            {
                HelperFunctions.PrivatiseAppDirExists();
                // A background thread does not keep the process alive at exit; activated is set to
                // "5" right after Start, without waiting for the copy to finish.
                Thread moveFiles = new Thread(MoveFiles.MoveFilesToAppDataAsync);

                moveFiles.IsBackground = true;
                moveFiles.Start();

                HelperFunctions.activated = "5";
            }
            catch
            {
                PrivatiseLog.Write("could not move files");
            }





            // Runs after the early returns above, so the AddDevice and PIN paths start without the
            // App.xaml resources this loads.
            InitializeComponent();

            try
            {
                // Copies the saved transport choice into HelperFunctions.useTCP; if reading the
                // setting throws, useTCP keeps its previous value.
                if (BelteVia.Properties.Settings.Default.useTCP)
                {
                    HelperFunctions.useTCP = true;
                }
                else
                {
                    HelperFunctions.useTCP = false;
                }


            }
            catch { }

            try
            {
                // Refresh reloads the cached status so the check below sees the service's current
                // state; an error here is ignored, and the next block logs any failure.
                ip6Controller.Refresh();
            }
            catch { }
            try
            {


                // A running service is stopped, started again with OpenVPNController.argArray as
                // its start arguments, and sent custom command 129 once it reports Running.
                if (ip6Controller.Status == ServiceControllerStatus.Running)
                {
                    ip6Controller.Stop();
                    ip6Controller.WaitForStatus(ServiceControllerStatus.Stopped);
                    ip6Controller.Start(OpenVPNController.argArray);
                    ip6Controller.WaitForStatus(ServiceControllerStatus.Running);
                    ip6Controller.ExecuteCommand(129);


                }
                else
                {
                    // A stopping service is waited on (up to 30 seconds) until Stopped before it is
                    // started; a starting one only until Running.
                    if (ip6Controller.Status != ServiceControllerStatus.StartPending)
                    {
                        ip6Controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        ip6Controller.Start(OpenVPNController.argArray);
                    }
                    // This wait has no timeout, so startup blocks until the service is Running; if
                    // the 30-second Stopped wait expires it throws a TimeoutException, which the
                    // catch logs, skipping the start.
                    ip6Controller.WaitForStatus(ServiceControllerStatus.Running);
                    ip6Controller.ExecuteCommand(129);
                }


                // Save followed by Reload writes the current settings and reads them back from
                // storage.
                BelteVia.Properties.Settings.Default.Save();
                BelteVia.Properties.Settings.Default.Reload();
            }
            catch (Exception ex)
            {
                PrivatiseLog.Write("error starting the IPv6 service: " + ex);
            }

            // windows start 
            string windowsUser = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            // Sends 141 when windowsStart is true and 142 otherwise, through
            // OpenVPNController.ip6Controller rather than this class's field; failures are only
            // logged.
            if (BelteVia.Properties.Settings.Default.windowsStart == true)
            {
                try
                {
                    OpenVPNController.ip6Controller.ExecuteCommand(141);
                }
                catch (Exception ex)
                {
                    PrivatiseLog.Write("error adding Privatise to windows start " + ex);
                }
            }
            else
            {
                try
                {
                    OpenVPNController.ip6Controller.ExecuteCommand(142);
                }
                catch (Exception ex)
                {
                    PrivatiseLog.Write("error removing Privatise from windows start " + ex);
                }

            }

            try
            {
                Console.WriteLine(HelperFunctions.requireMFA);
                Console.WriteLine(HelperFunctions.emailExists);

                // requireMFA and emailExists were filled by checkMFA earlier; when MFA is
                // required, a known email opens EnterPin and a missing one opens Email, and the
                // session steps below are skipped.
                if (HelperFunctions.requireMFA)
                {
                    if (HelperFunctions.emailExists)
                    {
                        EnterPin c = new EnterPin();
                        c.Show();

                    }
                    else
                    {
                        Email c = new Email();
                        c.Show();
                    }
                }
                else
                {
                    // Without MFA the session starts: address listening, certificate fetch on a
                    // background thread, then the server list, the disconnection check and the red
                    // tray icon.
                    AddressChange.AddressListen();
                    Thread getCerts = new Thread(HelperFunctions.getCerts);

                    getCerts.IsBackground = true;
                    getCerts.Start();
                    ServerList.getServerList(true);
                    HelperFunctions.checkIfDisconnected();
                    HelperFunctions.createOrChangeTrayIcon("pack://application:,,/images/PrivatiseRed.ico");
                    // The window is constructed but not shown here; its Loaded event, handled by
                    // mw_Loaded, fires only once it is displayed.
                    MainWindow mw = new MainWindow();
                    mw.Loaded += mw_Loaded;
                }
            }
            catch (Exception ee)
            {
                PrivatiseLog.Write("Error: Something went wrong on startup: " + ee);
            }


        }

        /// <summary>
        /// Handler for MainWindow.Loaded; its empty body means loading triggers no extra work.
        /// </summary>
        private void mw_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Counts processes sharing this process's name in every session; since the current process
        /// is included, true means at least one other copy exists.
        /// </summary>
        private bool checkSingleInstance()
        {
            var currentProcName = Process.GetCurrentProcess().ProcessName;
            Process[] anotherInstance = Process.GetProcessesByName(currentProcName);
            if (anotherInstance.Length > 1)
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Builds a WMI path such as Win32_LogicalDisk.DeviceID="D:" from a drive letter; a null or
        /// empty drive falls back to "C", and the volume serial number comes back as a string.
        /// </summary>
        public string GetHardDiskSerialNumber(string drive)
        {
            if (string.IsNullOrEmpty(drive) || drive == null)
            {
                drive = "C";
            }

            ManagementObject dsk = new ManagementObject(@"Win32_LogicalDisk.DeviceID=""" + drive + @":""");
            dsk.Get();
            return dsk["VolumeSerialNumber"].ToString();
        }




    }

}
