/*
 * Verifies the PIN sent by email and, once it is accepted, starts the main application. The
 * constructor masks HelperFunctions.pinEmail, set by the Email window, into the label. The click
 * handler sends the typed PIN in a GET request and treats only the exact body true as success.
 * FinishLoading then starts the address listener, a background certificate fetch, the server list
 * load, a disconnect check and the tray icon, before creating MainWindow and hiding this window.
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
    public partial class EnterPin : Window
    {
        public static ServiceController ip6Controller = new ServiceController("PrivatiseIP6Service", Environment.MachineName);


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

        public EnterPin()
        {
            InitializeComponent();
            //now update details with email
            string userEmail = string.Format("{0}****{1}", HelperFunctions.pinEmail[0], HelperFunctions.pinEmail.Substring(HelperFunctions.pinEmail.IndexOf('@') - 1));
            emailAddress.Text = userEmail;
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
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    pBar.Value += 5;
                }));
                // The PIN is read from the text box named EmailBox.
                string pin = EmailBox.Text;
                Console.WriteLine("activating: " + pin);
                string url = "https://users.vpnportal.example/api/check-device-pin/" + pin + "?key=YOUR_API_KEY";
                Console.WriteLine(url);
                using (var httpClient = new System.Net.Http.HttpClient())
                {
                    var jsonData = await httpClient.GetStringAsync(url);
                    Console.WriteLine(jsonData);
                    // The comparison is exact and case-sensitive, so a body such as True, or one
                    // with trailing whitespace, is treated as a rejected PIN.
                    if (jsonData != "true")
                    {
                         error.Text = "PIN Invalid!";
                        error.Visibility = System.Windows.Visibility.Visible;
                        pBar.Value = 0;
                        pBar.Visibility = System.Windows.Visibility.Collapsed;
                        PrivatiseLog.Write("Something went wrong when getting pin. Server sent back false.");
                        return;
                    }
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        pBar.Value = 80;
                    }));

                    //what to do when success
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        FinishLoading();

                    }));
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        pBar.Value = 95;
                    }));

                }
            }
            catch (Exception ex)
            {
                // Network failures and non-success status codes, which make GetStringAsync throw,
                // get the same PIN Invalid message as a rejected PIN.
                error.Text = "PIN Invalid!";
                error.Visibility = System.Windows.Visibility.Visible;
                pBar.Value = 0;
                pBar.Visibility = System.Windows.Visibility.Collapsed;
                PrivatiseLog.Write("Something went wrong when getting pin: " + ex?.ToString());
            }

        }
        /// <summary>
        /// The bar grows by 0.1 every 100 ms only while complete is false; otherwise the loop
        /// rechecks every 500 ms.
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

        /// <summary>
        /// These startup steps run in order on the calling thread, except getCerts, which runs on a
        /// background thread so this method does not wait for it.
        /// </summary>
        public void FinishLoading()
        {
            try 
            { 
                AddressChange.AddressListen();
                Thread getCerts = new Thread(HelperFunctions.getCerts);
                getCerts.IsBackground = true;
                getCerts.Start();
                ServerList.getServerList(true);
                HelperFunctions.checkIfDisconnected();
                HelperFunctions.createOrChangeTrayIcon("pack://application:,,/images/PrivatiseRed.ico");
                MainWindow mw = new MainWindow();
                this.Hide();
            }
           catch(Exception ex)
            {
                // If any step fails, this window stays visible with an error, and the catch does
                // not undo steps that already ran, such as the address listener.
                PrivatiseLog.Write("Error: Something went wrong on startup: " + ex?.ToString());
                error.Text = "Something went wrong on startup, please try again.";
                error.Visibility = Visibility.Visible;
            }

        }

        public void mw_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
