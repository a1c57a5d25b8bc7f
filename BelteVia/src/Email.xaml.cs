/*
 * Collects an email address, asks the server to send a device PIN to it, then hands over to the
 * PIN window. The click handler checks the address with IsValidMailAddress and sends the username
 * and address in one GET request. It then records the address in HelperFunctions.pinEmail and
 * calls FinishLoading, which opens EnterPin and hides this window. A background thread started in
 * the constructor runs increaseProgressBar for as long as the process runs, and it moves the bar
 * only while complete is false.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Input;
using System.Threading;
using System.Windows.Threading;
using System.Management;
using System.Windows.Media.Animation;

using System.Net;
using Newtonsoft.Json.Linq;
using System.Windows.Shell;
using System.ServiceProcess;

namespace BelteVia
{
    /// <summary>
    /// Interaction logic for Email.xaml
    /// </summary>
    public partial class Email : Window
    {
        public static ServiceController ip6Controller = new ServiceController("PrivatiseIP6Service", Environment.MachineName);


        /// <summary>
        /// Opened once when the type initialises; OpenSubKey returns null when the key does not
        /// exist.
        /// </summary>
        public static RegistryKey regKeySpecific = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        public static RegistryKey ovpnDir = regKeySpecific.OpenSubKey(@"SOFTWARE\OpenVPN", false);

        public string currentBSSID;

        public static string thisUsername = Environment.UserName;
        WebClient myWebClient = new WebClient();

        public static int nameNumber = 0;
        public string teamId;
        public string partnerId;
        public string strFile;

        bool complete = true;

        public Email()
        {
            InitializeComponent();
            pBar.Value = 0;
            pBar.Visibility = System.Windows.Visibility.Collapsed;
            error.Text = "";
            error.Visibility = System.Windows.Visibility.Collapsed;

            Thread progressThread = new Thread(increaseProgressBar);
            progressThread.IsBackground = true;
            progressThread.Start();
        }
        static bool IsValidMailAddress(string mailAddress)
        {
            string theRegex = "^([\\w\\.\\-]+)@([\\w\\-]+)((\\.(\\w){2,3})+)$";
            return System.Text.RegularExpressions.Regex.IsMatch(mailAddress, theRegex);
        }
        async private void activateRMM_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                error.Text = "";
                error.Visibility = System.Windows.Visibility.Collapsed;
                pBar.Value = 60;
                pBar.Visibility = System.Windows.Visibility.Visible;
                // Invoke runs synchronously, so the bar shows 65 while the request is pending.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    pBar.Value += 5;
                }));

                string email = EmailBox.Text;
                Console.WriteLine("activating: " + email);
                bool checkValid = IsValidMailAddress(email);
                if (checkValid == false)
                {
                    error.Text = "Not a valid email address!";
                    error.Visibility = System.Windows.Visibility.Visible;
                    pBar.Value = 0;
                    pBar.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    // The response body is only written to the console, so success depends only on
                    // the request not throwing.
                    string url = "https://users.vpnportal.example/api/generate-device-pin-windows-firsttime/" + HelperFunctions.username + "/" + email + "?key=YOUR_API_KEY";
                    Console.WriteLine(url);
                    using (var httpClient = new System.Net.Http.HttpClient())
                    {
                        // GetStringAsync throws on a non-success status, which lands in the catch
                        // and shows the invalid-email message.
                        var jsonData = await httpClient.GetStringAsync(url);
                        Console.WriteLine(jsonData);
                        // EnterPin shows the address the PIN went to.
                        HelperFunctions.pinEmail = email;

                        //what to do when success
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            pBar.Value = 95;
                        }));
                        // The address must already be stored in HelperFunctions.pinEmail at this
                        // point, because the EnterPin constructor reads it to build the masked
                        // address.
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            FinishLoading();

                        }));
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            pBar.Value = 100;
                        }));

                    }
                }
                
            }
            catch (Exception ex)
            {
                // Every failure, including network errors, is reported as an invalid email, and
                // the bar is reset to 0 and hidden.
                error.Text = "Email invalid!";
                error.Visibility = System.Windows.Visibility.Visible;
                pBar.Value = 0;
                pBar.Visibility = System.Windows.Visibility.Collapsed;
                PrivatiseLog.Write("Something went wrong when getting pin: " + ex?.ToString());
            }

        }
        /// <summary>
        /// Runs forever on a background thread. While complete is false it adds 0.1 every 100 ms,
        /// about 1 per second; otherwise it rechecks every 500 ms. Because it is a background
        /// thread, it does not keep the process alive.
        /// </summary>
        public void increaseProgressBar()
        {
            while (true)
            {
                while (complete == false)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        pBar.Value = pBar.Value + 0.1;
                    }));
                    Thread.Sleep(100);
                }
                Thread.Sleep(500);
            }
        }

        public void FinishLoading()
        {

            EnterPin ep = new EnterPin();
            ep.Show();
            this.Hide();
        }
    }
}
