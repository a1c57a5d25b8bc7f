/*
 * Backs a WPF settings window that loads saved user preferences into check boxes, copies several
 * of them into static HelperFunctions fields, and writes changes back through
 * Properties.Settings.Default. The window position and logo are carried between windows through
 * HelperFunctions statics: the menu handlers and OnClosing store them, and the constructor
 * restores them. Closing is turned into hiding, and the menu creates fresh windows, so several
 * hidden instances may exist while the static AppWindow points at the newest one. A single
 * background loop keeps the newest window's icon in step with the main window's icon.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.ServiceProcess;

namespace BelteVia
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings : Window
    {
        /// <summary>
        /// Reassigned by every constructor, so it always names the most recently built Settings
        /// window, which is the one setIcon updates.
        /// </summary>
        public static Settings AppWindow;
        /// <summary>
        /// Shared by all instances so a new window does not start a second icon loop while one is
        /// still running.
        /// </summary>
        private static Thread iconThread;
        public Settings()
        {
            InitializeComponent();
            AppWindow = this;
            // Saves changes made in a Settings window that was left through the menu, then reloads,
            // so the boxes below show them.
            Properties.Settings.Default.Save();
            Properties.Settings.Default.Reload();
            outlookStatus.Visibility = Visibility.Hidden;
            // The fixOutlook button is only shown when the VPN is already on when this window is
            // built; it is not re-evaluated later.
            if (OpenVPNController.VpnOn)
            {
                fixOutlook.Visibility = Visibility.Visible;
            }
            // checkTrusted is stored as text and the box is inverted: only the exact string
            // "false" ticks disableTrusted, and any other value, including empty, leaves it
            // unticked.
            if (Properties.Settings.Default.checkTrusted == "false")
            {
                disableTrusted.IsChecked = true;
            }
            else
            {
                disableTrusted.IsChecked = false;
            }
            // Hiding the two start-up boxes does not skip loading them; their IsChecked values are
            // still set below.
            if (HelperFunctions.control)
            {
                appStart.Visibility = Visibility.Hidden;
                windowsStart.Visibility = Visibility.Hidden;

            }
            if (Properties.Settings.Default.appStart == true)
            {
                Console.WriteLine("App Start: " + Properties.Settings.Default.appStart.ToString());
                appStart.IsChecked = true;
            }
            else
            {
                appStart.IsChecked = false;
            }

            // The empty catch means a failure reading useTCP also skips copying wintun, leaving
            // both HelperFunctions fields at their previous values.
            try
            {
                if (Properties.Settings.Default.useTCP == true)
                {
                    // Copied into HelperFunctions so other code can read the choice without going
                    // through the settings store.
                    HelperFunctions.useTCP = true;
                    useTCP.IsChecked = true;
                }
                else
                {
                    HelperFunctions.useTCP = false;
                    useTCP.IsChecked = false;
                }
                if (Properties.Settings.Default.wintun == true)
                {
                    HelperFunctions.wintun = true;
                    useWintun.IsChecked = true;
                }
                else
                {
                    HelperFunctions.wintun = false;
                    useWintun.IsChecked = false;
                }

            }
            catch { }




            // Each time a window is built, command 141 or 142 is issued again to match the saved
            // windowsStart value; failures are only logged, so the box can show a state the
            // command did not apply.
            if (Properties.Settings.Default.windowsStart == true)
            {
                Console.WriteLine("Windows Start: " + Properties.Settings.Default.windowsStart.ToString());
                windowsStart.IsChecked = true;

                try
                {
                    OpenVPNController.ip6Controller.ExecuteCommand(141);

                }
                catch (Exception insideE)
                {
                    PrivatiseLog.Write("error adding Privatise to windows start " + insideE.ToString());
                }
            }
            else
            {
                windowsStart.IsChecked = false;
                try
                {
                    OpenVPNController.ip6Controller.ExecuteCommand(142);


                }
                catch (Exception insideE)
                {
                    PrivatiseLog.Write("error removing windows start " + insideE.ToString());
                }
            }
            try
            {
                // Position comes from the last window that stored it; if nothing stored it yet,
                // the fields' default values are used.
                Console.WriteLine(HelperFunctions.leftLocation.ToString());
                this.Left = HelperFunctions.leftLocation;
                this.Top = HelperFunctions.topLocation;
              

                // largeLogoImage must hold an absolute URI; if Uri parsing or image loading
                // throws, the catch below also skips starting the icon thread.
                settingsLogo.Source = new BitmapImage(new Uri(HelperFunctions.largeLogoImage, UriKind.Absolute));
                
                // One loop serves every Settings window, since it updates AppWindow.
                if (iconThread == null || !iconThread.IsAlive)
                {
                    iconThread = new Thread(setIcon);
                    iconThread.IsBackground = true;
                    iconThread.Start();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Persists pending changes such as appStart, then returns to the main window. Unlike the
        /// menu handlers, it does not store this window's position.
        /// </summary>
        private void backButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Console.WriteLine(Properties.Settings.Default.appStart.ToString());
            Properties.Settings.Default.Save();
            Properties.Settings.Default.Reload();
            MainWindow.AppWindow.Show();
            this.Hide();
        }
        /// <summary>
        /// Cancelling the close keeps this instance alive and merely hidden, so AppWindow and the
        /// icon loop still see a window whose Icon is not null.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e) 
        {
            Console.WriteLine(Properties.Settings.Default.appStart.ToString());
            Properties.Settings.Default.Save();
            Properties.Settings.Default.Reload();
            e.Cancel = true;
            this.Hide();
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;

        }

        // Check box toggles for settings

        private void appStart_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox box = sender as CheckBox;
            box.IsChecked = true;
            Properties.Settings.Default.appStart = true; 

        }
        private void appStart_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox box = sender as CheckBox;
            box.IsChecked = false;
            Properties.Settings.Default.appStart = false;
            Console.WriteLine("unchecked");
            Console.WriteLine(Properties.Settings.Default.appStart.ToString());

        }
        /// <summary>
        /// The command runs before the setting is updated, and the setting is set to true even if
        /// the command threw.
        /// </summary>
        private void windowsStart_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox box = sender as CheckBox;
            box.IsChecked = true;
            try
            {

                OpenVPNController.ip6Controller.ExecuteCommand(141);




            }
            catch (Exception insideE)
            {
                PrivatiseLog.Write("error adding Privatise to windows start " + insideE.ToString());
            }
            Properties.Settings.Default.windowsStart = true;
        }
        /// <summary>
        /// Mirrors windowsStart_Checked with command 142; the setting becomes false even when
        /// removal fails.
        /// </summary>
        private void windowsStart_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox box = sender as CheckBox;
            box.IsChecked = false;
            try
            {


                OpenVPNController.ip6Controller.ExecuteCommand(142);


            }
            catch (Exception insideE)
            {
                PrivatiseLog.Write("error removing Windows start " + insideE.ToString());
            }
            Properties.Settings.Default.windowsStart = false;
        }
        /// <summary>
        /// Polls every 2 seconds on a background thread. Dispatcher.Invoke blocks until the UI
        /// thread has run the lambda, so an iconLoop change made there is seen by the while test.
        /// The loop ends when the application is gone, or when the current AppWindow has no icon.
        /// For example, a window whose Icon starts out null ends the loop on the first pass.
        /// </summary>
        private static void setIcon()
        {
            bool iconLoop = true;
            while (iconLoop)
            {
                if (Application.Current == null)
                {
                    iconLoop = false;
                    return;
                }
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // A null icon is the stop signal; any non-null icon is replaced with the main
                    // window's current icon, so later icon changes on MainWindow show up here
                    // within about 2 seconds.
                    if (AppWindow.Icon != null)
                    {
                        AppWindow.Icon = MainWindow.AppWindow.Icon;
                    }
                    else
                    {
                        iconLoop = false;
                    }
                });
                Thread.Sleep(2000);
            }
        }
        //Custom context menu events

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;
            HelperFunctions.largeLogoImage = MainWindow.AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            this.Hide();
            Settings settings = new Settings();
            settings.Show();
        }

        /// <summary>
        /// Same handoff as MenuItem_Click, but to an About window.
        /// </summary>
        private void MenuItem_Click_1(object sender, RoutedEventArgs e)
        {
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;
            HelperFunctions.largeLogoImage = MainWindow.AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            this.Hide();
            About about = new About();
            about.Show();
        }

        /// <summary>
        /// Same handoff, to an Activation window.
        /// </summary>
        private void MenuItem_Click_2(object sender, RoutedEventArgs e)
        {
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;
            HelperFunctions.largeLogoImage = MainWindow.AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            this.Hide();
            Activation settings = new Activation();
            settings.Show();
        }

        /// <summary>
        /// Same handoff, to a Support window.
        /// </summary>
        private void MenuItem_Click_3(object sender, RoutedEventArgs e)
        {
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;
            HelperFunctions.largeLogoImage = MainWindow.AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            this.Hide();
            Support support = new Support();
            support.Show();
        }

        /// <summary>
        /// Same handoff, to a TrustedNetworks window; here the new window is shown before this one
        /// is hidden.
        /// </summary>
        private void MenuItem_Click_4(object sender, RoutedEventArgs e)
        {
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;
            HelperFunctions.largeLogoImage = MainWindow.AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            TrustedNetworks trusted = new TrustedNetworks();
            trusted.Show();
            this.Hide();
        }

        /// <summary>
        /// A mouse press on the menu image opens the context menu defined on mainMenu, anchored to
        /// mainMenu.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            //context menu
            ContextMenu contextMenu = mainMenu.ContextMenu;
            contextMenu.PlacementTarget = mainMenu;
            contextMenu.IsEnabled = true;
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// Hides the button while the repair runs. Commands 135 then 134 execute synchronously,
        /// because this handler is already on the UI thread. Two background tasks then update the
        /// text after 8 seconds and restore the button after 20 seconds. The catch only covers the
        /// steps before the tasks are started, so it restores the button when a command throws.
        /// </summary>
        private void FixOutlook_Click(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("Starting fix outlook");
            try
            {
                fixOutlook.IsEnabled = false;
                fixOutlook.Visibility = Visibility.Hidden;
                outlookStatus.Text = "Fixing Networking Issues...";
                outlookStatus.Visibility = Visibility.Visible;
                // Invoke from the UI thread runs the lambda inline, so both commands finish before
                // the status tasks are queued.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    OpenVPNController.ip6Controller.ExecuteCommand(135);
                    OpenVPNController.ip6Controller.ExecuteCommand(134);
                });
                
                // The delays are measured from the click; the 8-second message is always replaced
                // when the 20-second task hides the status text.
                Task.Factory.StartNew(() =>
                {
                    System.Threading.Thread.Sleep(8000);
                    Application.Current.Dispatcher.Invoke(() => outlookStatus.Text = "Outlook/Network issues should be fixed...if not please contact support");
                });
                Task.Factory.StartNew(() =>
                {
                    System.Threading.Thread.Sleep(20000);
                    //enable button
                   
                    Application.Current.Dispatcher.Invoke(() => {
                        outlookStatus.Visibility = Visibility.Hidden;
                        fixOutlook.IsEnabled = true;
                        fixOutlook.Visibility = Visibility.Visible;
                    });
                });
            }
            catch (Exception insideOutlook)
            {
                PrivatiseLog.Write("FIX OUT LOOK CRASHED: "+ insideOutlook.ToString());
                outlookStatus.Visibility = Visibility.Hidden;
                fixOutlook.IsEnabled = true;
                fixOutlook.Visibility = Visibility.Visible;
            }

        }

        /// <summary>
        /// Unlike appStart, the TCP choice is saved to disk immediately and mirrored into
        /// HelperFunctions.useTCP.
        /// </summary>
        private void useTCP_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox box = sender as CheckBox;
            box.IsChecked = true;
            Properties.Settings.Default.useTCP = true;
            Properties.Settings.Default.Save();
            Properties.Settings.Default.Reload();
            HelperFunctions.useTCP = true;
        }

        /// <summary>
        /// Saves false at once and updates the HelperFunctions copy, so the next read of
        /// HelperFunctions.useTCP sees false.
        /// </summary>
        private void useTCP_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox box = sender as CheckBox;
            box.IsChecked = false;
            Properties.Settings.Default.useTCP = false;
            Properties.Settings.Default.Save();
            Properties.Settings.Default.Reload();
            HelperFunctions.useTCP = false;
        }

        /// <summary>
        /// Ticking disableTrusted turns trusted-network checking off: it stores the text "false"
        /// and sets HelperFunctions.checkTrusted to false.
        /// </summary>
        private void disableTrusted_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox box = sender as CheckBox;
            box.IsChecked = true;
            Properties.Settings.Default.checkTrusted = "false";
            Properties.Settings.Default.Save();
            Properties.Settings.Default.Reload();
            HelperFunctions.checkTrusted = false;
            Console.WriteLine("unchecked");
            Console.WriteLine(Properties.Settings.Default.appStart.ToString());
        }

        /// <summary>
        /// Unticking restores checking, storing "true", which the constructor reads back as an
        /// unticked box.
        /// </summary>
        private void disableTrusted_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox box = sender as CheckBox;
            box.IsChecked = false;
            Properties.Settings.Default.checkTrusted = "true";
            Properties.Settings.Default.Save();
            Properties.Settings.Default.Reload();
            HelperFunctions.checkTrusted = true;
        }

        /// <summary>
        /// Saves true at once and mirrors it into HelperFunctions.wintun, matching what the
        /// constructor copies on load.
        /// </summary>
        private void useWintun_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox box = sender as CheckBox;
            useWintun.IsChecked = true;
            Properties.Settings.Default.wintun = true;
            Properties.Settings.Default.Save();
            Properties.Settings.Default.Reload();
            HelperFunctions.wintun = true;
        }

        /// <summary>
        /// Saves false at once and updates HelperFunctions.wintun, so the change applies without
        /// reopening the window.
        /// </summary>
        private void useWintun_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox box = sender as CheckBox;
            box.IsChecked = false;
            Properties.Settings.Default.wintun = false;
            Properties.Settings.Default.Save();
            Properties.Settings.Default.Reload();
            HelperFunctions.wintun = false;
        }
    }

    }
