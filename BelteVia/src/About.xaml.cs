/*
 * Shows the license holder, company, optional "powered by" branding and app version, and keeps a
 * connection-status line and the window icon current. The constructor restores the shared position
 * from HelperFunctions, stores itself in the static AppWindow, and starts two background polling
 * loops unless they are already running. Both loops reach controls only through
 * Application.Current.Dispatcher and act on whatever About.AppWindow points to on each pass. Every
 * navigation handler saves Top and Left back into HelperFunctions before hiding, so the next
 * window opens in the same place. Closing hides the window rather than destroying it.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Management;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace BelteVia
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        /// <summary>
        /// Newest About built; the static loops read it again on every pass, so constructing
        /// another About moves them to the new window.
        /// </summary>
        public static About AppWindow;

        /// <summary>
        /// Static so that a constructor can see a thread started by an earlier instance and skip
        /// starting another.
        /// </summary>
        private static Thread ConnectedThread;
        private static Thread WindowIconThread;
        public About()
        {
            // Remember the window position
            this.Top = HelperFunctions.topLocation;
            // Set before InitializeComponent so the window first appears at the saved spot.
            this.Left = HelperFunctions.leftLocation;
            InitializeComponent();

            // Code to support line above
            About.AppWindow = this;

            // A null email or company still gives the prefix text, since C# string concatenation
            // treats null as empty.
            this.license.Text = "Licensed to: " + HelperFunctions.userEmail;
            this.company.Text = "Company: " + HelperFunctions.userCompany;

            // Branding appears only when activated is exactly the string "1"; any other value,
            // null included, leaves poweredBy and whitelabelLogo as the XAML defines them.
            if (HelperFunctions.activated == "1")
            {
                this.poweredBy.Visibility = Visibility.Visible;
                this.poweredBy.Text = "Powered By: " + HelperFunctions.companyName;

                // The Uri constructor throws if logoGreen is null or not an absolute URI, which
                // would abort this constructor.
                About.AppWindow.whitelabelLogo.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(HelperFunctions.logoGreen));
                About.AppWindow.whitelabelLogo.Visibility = Visibility.Visible;
            }
            
            this.version.Text = "Current Version: " + Properties.Settings.Default.Version;

            // Setting Icon
            this.Icon = MainWindow.AppWindow.Icon;

            // One pair of loops serves every About window, since both update AppWindow; as
            // background threads they end with the process.
            if (ConnectedThread == null || !ConnectedThread.IsAlive)
            {
                ConnectedThread = new Thread(checkVPNOn);
                ConnectedThread.IsBackground = true;
                ConnectedThread.Start();
            }

            if (WindowIconThread == null || !WindowIconThread.IsAlive)
            {
                WindowIconThread = new Thread(setIcon);
                WindowIconThread.IsBackground = true;
                WindowIconThread.Start();
            }

        }

        /// <summary>
        /// Polls once a second and writes the connection label: VpnOn chooses connected or not, and
        /// the wireguard flag chooses which connected wording, both naming
        /// ServerList.bestServer.server_name. Dispatcher.Invoke is synchronous, so each pass waits
        /// for the UI thread before sleeping.
        /// </summary>
        public static void checkVPNOn()
        {

            bool isRunning = true;

            while (isRunning) {

                // The loop ends when there is no Application or no About window to update.
                if (Application.Current == null) { isRunning = false; return; }
                if (AppWindow == null) { isRunning = false; return; }

                if (OpenVPNController.VpnOn) {

                    // With the flag false the label reads "Connected to NAS: name"; with it true,
                    // "Connected to: name" plus a suffix.
                    if (!HelperFunctions.wireguard)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            AppWindow.connectedTo.Text = "Connected to NAS: " + ServerList.bestServer.server_name;
                        });
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            AppWindow.connectedTo.Text = "Connected to: " + ServerList.bestServer.server_name + " over PrivatiseZ";
                        });
                    }
                }
                else
                {
                    // Returning here ends the loop for good; nothing in this file restarts it
                    // unless a later constructor sees the thread is dead.
                    if (AppWindow.connectedTo is null) { isRunning = false; return; }

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        AppWindow.connectedTo.Text = "Connected to Server: Not Connected...";
                    });
                }

                // The label can lag the real state by up to one second.
                Thread.Sleep(1000);

            }

        }

        /// <summary>
        /// Copies the main window's icon onto the current About every two seconds, so an icon
        /// change in MainWindow shows up here; it stops only when there is no Application.
        /// </summary>
        private static void setIcon()
        {
            bool isRunning = true;

            while (isRunning)
            {
                if (Application.Current == null) { isRunning = false; return; }

                Application.Current.Dispatcher.Invoke(() =>
                {
                    About.AppWindow.Icon = MainWindow.AppWindow.Icon;
                });

                Thread.Sleep(2000);

            }
        }

        /// <summary>
        /// Saves the position, hides this window and brings the main window back.
        /// </summary>
        private void backButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Remember the Window Position
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;
            this.Hide();
            MainWindow.AppWindow.Show();
        }

        /// <summary>
        /// Cancelling the close keeps this instance alive and hidden, so AppWindow and the loops
        /// still refer to a usable window.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Remember the Window Position
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;

            e.Cancel = true;
            this.Hide();
        }

        /// <summary>
        /// When HelperFunctions.control is true only a message box appears and this window stays
        /// open; otherwise it hides and a new Settings window opens.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {

            // Remember the Window Position
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;

            // Copy large logo from main before moving to about
            HelperFunctions.largeLogoImage = MainWindow.AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            if (HelperFunctions.control)
            {
                MessageBox.Show("Your Administrator has disabled modifying Privatise settings in order to ensure your security against snooping or DNS hijacking. Please contact your Administrator for more information.", "", MessageBoxButton.OK);
            }
            else
            {
                this.Hide();
                Settings Settings_Dialog = new Settings();
                Settings_Dialog.Show();
            }
            
        }

    
        /// <summary>
        /// Opens a fresh About even from About itself.
        /// </summary>
        private void MenuItem_Click_1(object sender, RoutedEventArgs e)
        {
            // Remember the Window Position
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;

            // Copy large logo from main before moving to about
            HelperFunctions.largeLogoImage = MainWindow.AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            this.Hide();
            // A new About is built on each click, which replaces AppWindow; the running loops
            // follow it.
            About About_Dialog = new About();
            About_Dialog.Show();
        }

        private void MenuItem_Click_2(object sender, RoutedEventArgs e)
        {
            // Remember the Window Position
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;

            // Copy large logo from main before moving to about
            HelperFunctions.largeLogoImage = MainWindow.AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            this.Hide();
            Activation Activation_Dialog = new Activation();
            Activation_Dialog.Show();
        }

        private void MenuItem_Click_3(object sender, RoutedEventArgs e)
        {
            // Remember the Window Position
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;

            // Copy large logo from main before moving to about
            HelperFunctions.largeLogoImage = MainWindow.AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            this.Hide();
            Support Support_Dialog = new Support();
            Support_Dialog.Show();
        }

        /// <summary>
        /// Unlike the other menu items, this shows the new TrustedNetworks window before hiding
        /// this one.
        /// </summary>
        private void MenuItem_Click_4(object sender, RoutedEventArgs e)
        {
            // Remember the Window Position
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;

            // Copy large logo from main before moving to about
            HelperFunctions.largeLogoImage = MainWindow.AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            TrustedNetworks TN_Dialog = new TrustedNetworks();
            TN_Dialog.Show();
            this.Hide();
        }

        /// <summary>
        /// Opens mainMenu's context menu on a mouse press, anchored to mainMenu, instead of waiting
        /// for a right click.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var contextMenu = this.mainMenu.ContextMenu;
            contextMenu.PlacementTarget = this.mainMenu;

            contextMenu.IsEnabled = true;
            contextMenu.IsOpen = true;
        }

       
    }
}
