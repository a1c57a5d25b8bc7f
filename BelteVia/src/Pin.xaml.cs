/*
 * A WPF window that activates this device from a PIN and then runs the app's startup sequence. The
 * constructor waits for two files under MoveFiles.strSource and starts a background thread that
 * creeps the progress bar forward while the complete flag is false. On click, the handler looks up
 * team and partner IDs for the PIN, saves them to files, makes sure the shared IPv6 service is
 * running and sends it a custom command. It then calls FinishLoading, which either hands off to an
 * MFA window or restarts the service, applies settings and builds the main window.
 */
using System;
using System.Windows;
using System.Net;
using System.Net.Http;
using System.ServiceProcess;
using System.IO;
using System.Windows.Input;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Threading;
using Newtonsoft.Json;
using System.Security.Principal;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace BelteVia
{
    /// <summary>
    /// Interaction logic for Pin.xaml
    /// </summary>
    public partial class Pin : Window
    {
        public string currentBSSID;
        public static int nameNumber;
        public string teamId;
        public string partnerId;
        public string strFile;
        

        /// <summary>
        /// Read by the progress thread, which adds 0.1 every 100 ms while this is false, about one
        /// point per second. It starts true so the bar stays still until a request begins.
        /// </summary>
        private bool complete = true;

        WebClient myWebClient = new WebClient();

        /// <summary>
        /// Static, so every Pin instance shares this one handle to the service on the local
        /// machine.
        /// </summary>
        public static ServiceController ip6Controller = new ServiceController("PrivatiseIP6Service", Environment.MachineName);

        /// <summary>
        /// The 64-bit view makes a 32-bit process read the native HKLM hive rather than the
        /// redirected WOW6432Node branch.
        /// </summary>
        public static Microsoft.Win32.RegistryKey regKeySpecific = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
        /// <summary>
        /// Opened read-only; OpenSubKey returns null when the key is absent.
        /// </summary>
        public static Microsoft.Win32.RegistryKey ovpnDir = regKeySpecific.OpenSubKey(@"SOFTWARE\OpenVPN", false);
        public static string thisUsername = Environment.UserName;

        public Pin()
        {
            // Wait until the required files exist before running - this avoids race conditions
            strFile = "\\tapctl2.exe";
            // The loop has no delay or timeout, so the window is not built until the file appears,
            // and it logs the path on every pass.
            while (!File.Exists(MoveFiles.strSource + strFile))
            {
                Console.WriteLine(MoveFiles.strSource + strFile);
            }
            // The second file is only checked once the first exists.
            strFile = "\\vcruntime140.dll";
            while (!File.Exists(MoveFiles.strSource + strFile))
            {
                Console.WriteLine(MoveFiles.strSource + strFile);
            }
            // pBar and error are assigned by InitializeComponent, so they can only be touched
            // after this call.
            InitializeComponent();
            // Set Progress Bar percentage to 0
            pBar.Value = 0;

            pBar.Visibility = Visibility.Hidden;
            error.Text = "";
            error.Visibility = Visibility.Hidden;
            // A background thread does not keep the process alive once the windows close, so its
            // endless loop needs no exit.
            Thread thread = new Thread(() => this.increaseProgressBar());
            thread.IsBackground = true;
            thread.Start();
        }

        private async void activateRMM_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Disabled so a second click cannot start another request; both the success path
                // and the catch block enable it again.
                activateRMM.IsEnabled = false;
                error.Text = "";
                error.Visibility = Visibility.Hidden;
                // The bar starts at 60 and the next step makes it 65. Because this handler runs on
                // the UI thread, Invoke runs that step inline.
                pBar.Value = 60;
                pBar.Visibility = Visibility.Visible;
                
                Application.Current.Dispatcher.Invoke(() =>
                {
                    pBar.Value += 5;
                });
                string pin = Password.Password;
                Console.WriteLine("activating: " + pin);
                string url = "https://users.vpnportal.example/api/check-pin/" + pin + "?key=YOUR_API_KEY";
                using (HttpClient httpClient = new HttpClient())
                {
                    // From here the progress thread moves the bar on from 65 while the request is
                    // awaited.
                    complete = false;

                    // GetStringAsync throws on a non-success status. Every failure in this block,
                    // including network, JSON, a missing field, a file write or the service, lands
                    // in the catch and is shown as "PIN invalid!".
                    var jsonData = await httpClient.GetStringAsync(url);
                    dynamic json = JsonConvert.DeserializeObject(jsonData);

                    Console.WriteLine(json);
                    Console.WriteLine(json["TEAMID"] + " " + json["PARTNERID"]);
                    // A missing TEAMID or PARTNERID gives null, and calling ToString on it throws
                    // into the catch.
                    this.teamId = json["TEAMID"].ToString();
                    this.partnerId = json["PARTNERID"].ToString();
                    HelperFunctions.AddDevice(teamId, partnerId);

                    // Both files are overwritten on each successful activation.
                    File.WriteAllText(MoveFiles.strDest + "/teamid.txt", teamId);
                    File.WriteAllText(MoveFiles.strDest + "/partnerid.txt", partnerId);
                    // Start is only valid from Stopped, so a stopping service is waited out first
                    // (up to 30 seconds) and a starting one is waited on until Running.
                    if (ip6Controller.Status == ServiceControllerStatus.Running)
                    {
                        ip6Controller.ExecuteCommand(147);

                    }
                    else
                    {
                        // A service that is already StartPending is not started again, only waited
                        // on. If it does not reach Stopped within 30 seconds, WaitForStatus throws
                        // into the catch.
                        if (ip6Controller.Status != ServiceControllerStatus.StartPending)
                        {
                            ip6Controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                            ip6Controller.Start(OpenVPNController.argArray);
                        }
                        // No timeout here, and the code after await runs on the UI thread, so the
                        // window does not respond until the service is Running.
                        ip6Controller.WaitForStatus(ServiceControllerStatus.Running);
                        ip6Controller.ExecuteCommand(147);
                    }

                    //Increase Progress Bar to 95%
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Set directly, overriding however far the progress thread had moved the
                        // bar.
                        pBar.Value = 95;
                    });


                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // FinishLoading runs while complete is still false. During this call the
                        // progress thread's Invoke blocks behind the busy UI thread, so at most
                        // one tick is pending.
                        this.FinishLoading();
                    });

                    complete = true;

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Set after FinishLoading, which may already have hidden this window.
                        pBar.Value = 100;
                    });
                    complete = true;
                }

                activateRMM.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // The catch puts the UI back to its idle state so the user can enter the PIN
                // again.
                complete = true;
                activateRMM.IsEnabled = true;
                error.Text = "PIN invalid!";
                error.Visibility = Visibility.Visible;
                pBar.Value = 0;
                pBar.Visibility = Visibility.Hidden;                
                PrivatiseLog.Write("Something went wrong when getting pin: " + ex?.ToString());
            }
        }

        /// <summary>
        /// Never returns. While idle it checks the flag every 500 ms. The WPF ProgressBar coerces
        /// Value to its Maximum, so long waits cannot push it past full.
        /// </summary>
        public void increaseProgressBar()
        {
            while (true)
            {
                while (complete == false)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        pBar.Value += 0.1;
                    });
                    Thread.Sleep(100);
                }
                Thread.Sleep(500);


            }
        }

        /// <summary>
        /// If MFA is required, this returns early after opening the next window, and the later
        /// startup steps do not run here. An error in the MFA check also returns early, after
        /// showing a message.
        /// </summary>
        public void FinishLoading()
        {
            //Check MFA server
            try
            {
                HelperFunctions.getUsernameAndDevicename();
                HelperFunctions.checkTrustedIPs();
                HelperFunctions.checkMFA();
                Console.WriteLine(HelperFunctions.requireMFA);
                Console.WriteLine(HelperFunctions.emailExists);

                if (HelperFunctions.requireMFA)
                {
                    if (HelperFunctions.emailExists)
                    {
                        EnterPin enterPin = new EnterPin();
                        enterPin.Show();
                        this.Hide();
                        return;
                    }
                    else
                    {
                        Email checkEmail = new Email();
                        checkEmail.Show();
                        this.Hide();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                PrivatiseLog.Write("something went wrong with MFA validation: " + ex);
                error.Text = "Could not verify MFA, please try again.";
                error.Visibility = Visibility.Visible;
                return;
            }

            //Upgrade settings
            if (Properties.Settings.Default.upgradeRequired)
            {
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.upgradeRequired = false;
                Properties.Settings.Default.Save();
            }
            //Create Privatise App directory if it doesn't exist
            try
            {
                HelperFunctions.PrivatiseAppDirExists();               

                MoveFiles.MoveFilesToAppDataAsync();

                HelperFunctions.activated = "5";

                Application.Current.Dispatcher.Invoke(() =>
                {
                    pBar.Value += 20;
                });
            }
            catch (Exception ex)
            {
                PrivatiseLog.Write("could not move files: " + ex);
            }
            try
            {

                // Copies the saved protocol choice into shared state. Any error is ignored and the
                // previous value is kept.
                if(Properties.Settings.Default.useTCP)
                {
                    HelperFunctions.useTCP = true;
                }
                else
                {
                    HelperFunctions.useTCP = false;
                }
            }
            catch
            {

            }

            try
            {
                // Refresh resets the cached properties so the status check below reads current
                // values.
                ip6Controller.Refresh();
            }
            catch
            {

            }
            //Start the ip6Service
            try
            {
                // Unlike the click handler, a running service is fully restarted with the
                // arguments before the custom command is sent.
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
                    if (ip6Controller.Status != ServiceControllerStatus.StartPending)
                    {
                        ip6Controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        ip6Controller.Start(OpenVPNController.argArray);
                    }
                    ip6Controller.WaitForStatus(ServiceControllerStatus.Running);
                    ip6Controller.ExecuteCommand(129);
                }

                // Saving and then reloading keeps the in-memory settings in line with what was
                // stored, including the upgrade changes above.
                Properties.Settings.Default.Save();
                Properties.Settings.Default.Reload();

                Application.Current.Dispatcher.Invoke(() =>
                {
                    //Increase Progress Bar by 20%
                    pBar.Value += 20;
                });

            }
            catch (Exception ex)
            {
                PrivatiseLog.Write("error starting the IPv6 service: " + ex);
            }

            // The TestUrl setting chooses which base URL the helpers use for later requests.
            if (Properties.Settings.Default.TestUrl == false)
            {

                HelperFunctions.PrivatiseURL = "https://users.vpnportal.example";
            }
            else
            {
                HelperFunctions.PrivatiseURL = "https://laravel-dev.vpnportal.example";
            }
            //Get the current Windows Username as a string
            string thisUsername = System.Security.Principal.WindowsIdentity.GetCurrent().Name;

            //Get windows startup value from settings
            if (Properties.Settings.Default.windowsStart)
            {
                try
                {
                    // This goes through OpenVPNController's own static controller, not this
                    // class's ip6Controller. A failure is only logged, and startup continues.
                    OpenVPNController.ip6Controller.ExecuteCommand(141);
                }
                catch (Exception ex)
                {
                    PrivatiseLog.Write("error adding Privatise to windows start " + ex?.ToString());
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
                    PrivatiseLog.Write("error removing Privatise from windows start " + ex?.ToString());
                }

            }

            //Load the first page
            try
            {
                //Start listening for a change in IPv6 address
                AddressChange.AddressListen();

                // Fetched again here because the MFA branch, which also calls it, may have been
                // skipped.
                HelperFunctions.getUsernameAndDevicename();

                //call the get device cert method
                Thread getCerts = new Thread(() => { HelperFunctions.getCerts(); });
                // Certificate fetching runs alongside the server list fetch below rather than
                // holding up the UI thread.
                getCerts.IsBackground = true; //make sure it's in the background
                getCerts.Start();


                // Runs on the UI thread, so the window waits until the list has been fetched.
                ServerList.getServerList(true);
                HelperFunctions.checkIfDisconnected();

                //Change the tray icon to red (off)
                HelperFunctions.createOrChangeTrayIcon("pack://application:,,/images/PrivatiseRed.ico");

                //Increase Progress Bar to full
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Adding 100 is clamped to Maximum, so the bar always ends full.
                    pBar.Value += 100;
                });

                //Load the main window if no errors
                MainWindow window = new MainWindow();
                // The main window is only constructed here. This window is hidden, not closed.
                this.Hide();
            }
            catch (Exception ex)
            {
                // On any error the window stays visible with the bar where it stopped, and only
                // the log records what happened.
                PrivatiseLog.Write("Error: Something went wrong on startup: " + ex?.ToString());
            }
        }
    }
}
