/*
 * Shows the user's trusted networks and lets them remove their own entries. The window opens at
 * the screen position shared through HelperFunctions, hides its page and starts a background
 * permission check against the server. It fills the list view from three sources: group-wide
 * networks, the lines of tmacs.txt and saved "SSID,BSSID" setting entries. The permission thread
 * then shows or hides the page through the dispatcher. A mouse-down on a row stores that row in
 * the static currentConnection, which both removal handlers read. Every navigation handler stores
 * Top and Left before hiding, so the next window opens in the same spot.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Collections.Concurrent;
using BelteVia.Properties;

namespace BelteVia
{
    /// <summary>
    /// Interaction logic for trustednetworks.xaml
    /// </summary>
    public partial class TrustedNetworks : Window
    {

        public static bool receivedPermissions = false;
        /// <summary>
        /// Static, so it is shared by every TrustedNetworks window. The preview mouse-down handler
        /// sets it, and remove_Click and lvDataBinding_Click read it.
        /// </summary>
        public static Connection currentConnection = new Connection();
        /// <summary>
        /// Holds the most recently built window. setIcon writes the icon to whatever this points
        /// at.
        /// </summary>
        public static TrustedNetworks AppWindow;
        /// <summary>
        /// Static, so one icon loop serves all windows. The constructor starts a new loop only when
        /// none is alive.
        /// </summary>
        private static Thread iconThread;
        private List<Connection> items = new List<Connection>();


        public TrustedNetworks()
        {
            Properties.Settings.Default.Save();
            
            Rect workingArea = SystemParameters.WorkArea;
            // Width and Height come from the XAML, so they are read after it is loaded.
            InitializeComponent();

            // A topLocation of -10000 is treated as no stored position, so the window goes to the
            // bottom-right of the work area. For example, a work area ending at 1920 by 1040 with
            // a 400 by 600 window gives Left 1520 and Top 440. These values are also stored for
            // later windows.
            if (HelperFunctions.topLocation == -10000)
            {
                HelperFunctions.leftLocation = (workingArea.Right - this.Width);
                HelperFunctions.topLocation = (workingArea.Bottom - this.Height);
                this.Left = HelperFunctions.leftLocation;
                this.Top = HelperFunctions.topLocation;

            }
            else
            {

                this.Left = HelperFunctions.leftLocation;
                this.Top = HelperFunctions.topLocation;
            }
            // Set before the icon thread starts, so setIcon targets this window.
            AppWindow = this;
            Icon = MainWindow.AppWindow.Icon;

            // The page stays hidden until checkPermissions reports a result.
            receivedPermissions = false;
            trusted_subject.Text = "Checking Permissions...";
            trusted_disabled.Visibility = Visibility.Hidden;
            this.trusted_page.Visibility = Visibility.Hidden;
            this.trustedNetworks.Visibility = Visibility.Hidden;
            // The HTTP call inside blocks on .Result, so it runs off the UI thread. As a
            // background thread, it does not keep the process alive.
            Thread permissionsThread = new Thread(checkPermissions);
            permissionsThread.IsBackground = true;
            permissionsThread.Start();

            // This copies the main window's icon every 2 seconds and exits once
            // Application.Current is gone. One loop serves every window, since it updates
            // AppWindow.
            if (iconThread == null || !iconThread.IsAlive)
            {
                iconThread = new Thread(setIcon);
                iconThread.IsBackground = true;
                iconThread.Start();
            }

            // One try covers all three sources. A missing tmacs.txt and a saved entry without a
            // comma are skipped; any other error is logged and the list shows only what was added
            // so far.
            try
            {
                if (HelperFunctions.globalTrustedNetworks != null)
                {
                    foreach (var connection in HelperFunctions.globalTrustedNetworks)
                    {
                        // Group ethernet entries show as "(G) Ethernet" and others as "(G) " plus
                        // the SSID. lvDataBinding_Click refuses to remove rows with this "(G)"
                        // prefix.
                        if (connection.adapter.ToString() == "ethernet")
                        {

                            Console.WriteLine(connection.adapter.ToString() + " GO ETHERNET");
                            lvDataBinding.Items.Add(new Connection { SSID = "(G) Ethernet", BSSID = connection.bssid.ToString(), Trusted = "false" });
                        }
                        else
                        {
                            lvDataBinding.Items.Add(new Connection { SSID = "(G) " + connection.ssid.ToString(), BSSID = connection.bssid.ToString(), Trusted = "false" });
                        }

                    }

                }

                // When tmacs.txt is missing, an empty array is used and the loop adds nothing.
                var tmacs = File.Exists(HelperFunctions.PrivatiseAppDirectory + "\\tmacs.txt") ? File.ReadAllLines(HelperFunctions.PrivatiseAppDirectory + "\\tmacs.txt") : new string[0];

                foreach (var item in tmacs)
                {
                    // Dashes are stripped for display, so "00-11-22" shows as "001122". The
                    // removal in lvDataBinding_Click compares the stripped form against the shown
                    // BSSID.
                    string result = item.Replace("-", string.Empty);

                    lvDataBinding.Items.Add(new Connection { SSID = "Ethernet", BSSID = result, Trusted = "false" });

                }

                if (Properties.Settings.Default.Macs != null) { 
                    foreach (var item in Properties.Settings.Default.Macs)
                    {
                        // Each saved entry is expected as "SSID,BSSID"; an entry without a comma
                        // is skipped.
                        string[] items = item.Split(',');
                        if (items.Length < 2)
                        {
                            continue;
                        }

                        Console.WriteLine("SSID: " + items[0]);
                        Console.WriteLine("BSSID " + items[1]);

                        // Saved entries show exactly as stored, with no "(G)" prefix, so they can
                        // be removed. Every row built here has Trusted set to "false".
                        lvDataBinding.Items.Add(new Connection { SSID = items[0], BSSID = items[1], Trusted = "false" });
                    }
                }


            }
            catch (Exception ex)
            {
                //couldn't find connections
                PrivatiseLog.Write("Something went wrong loading Trusted Networks: " + ex);
            }

        }

        /// <summary>
        /// Dispatcher.Invoke is synchronous, so each pass waits for the UI thread to copy the icon
        /// before sleeping 2000 ms.
        /// </summary>
        private static void setIcon()
        {

            while (true)
            {
                if (Application.Current == null)
                {
                    return;
                }


                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    AppWindow.Icon = MainWindow.AppWindow.Icon;
                }));
                Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// Runs on the permissions thread. Any failure, including a network error or timeout, is
        /// only logged. In that case the subject keeps saying "Checking Permissions..." and the
        /// page stays hidden.
        /// </summary>
        public void checkPermissions()
        {

            try
            {
                using (var httpClient = new HttpClient())
                {
                    // The permission query is built from the server base URL and the current
                    // username.
                    string url = HelperFunctions.PrivatiseURL + "/api/trusted_networks_permission?un=" + HelperFunctions.username;
                    var response = httpClient.GetAsync(url).Result;

                    if (response.IsSuccessStatusCode)
                    {
                        HttpContent content = response.Content;
                        string myContent = content.ReadAsStringAsync().Result;

                        // A successful body containing the character 0 anywhere is treated as
                        // disabled. Any other successful body shows the page.
                        if (myContent.Contains("0"))
                        {
                            MessageBoxResult m = System.Windows.MessageBox.Show("Your administrator has not enabled this feature for your account.", "", MessageBoxButton.OK);
                            if (m == MessageBoxResult.OK)
                            {
                                Application.Current.Dispatcher.Invoke(new Action(() => {
                                    trusted_subject.Text = "Trusted Networks Disabled";
                                    trusted_disabled.Visibility = Visibility.Visible;
                                    this.trusted_page.Visibility = Visibility.Hidden;
                                    this.trustedNetworks.Visibility = Visibility.Hidden;

                                }));
                                // Clears and persists the saved entries once the user confirms.
                                // Rows already added to the list view are not removed here.
                                Properties.Settings.Default.Macs = new StringCollection();
                                Properties.Settings.Default.Save();

                            }


                        }
                        else
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() => {
                                trusted_subject.Text = "Trusted Networks";
                                trusted_disabled.Visibility = Visibility.Hidden;
                                this.trusted_page.Visibility = Visibility.Visible;
                                this.trustedNetworks.Visibility = Visibility.Visible;

                            }));
                            
                        }
                        Console.WriteLine(myContent);

                    }
                    else
                    {
                        // A non-success status shows a message first. The page then stays hidden
                        // with an error subject, and trusted_disabled keeps its hidden state.
                        System.Windows.MessageBox.Show("Something went wrong. Please try to access this page later.", "", MessageBoxButton.OK);

                        Application.Current.Dispatcher.Invoke(new Action(() => {
                            trusted_subject.Text = "Something Went Wrong.";
                            this.trusted_page.Visibility = Visibility.Hidden;
                            this.trustedNetworks.Visibility = Visibility.Hidden;
                        }));

                    }

                }
            }
            catch (Exception e)
            {
                PrivatiseLog.Write("something went wrong on trusted netowrks page: " + e);
            }




        }

        public static bool permissions;

        /// <summary>
        /// Stores the current position so AddTrustedNetworksPage can open in the same place, then
        /// hides this window.
        /// </summary>
        private void trustedNetworks_Click(object sender, RoutedEventArgs e)
        {
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;
            this.Hide();
            AddTrustedNetworksPage m = new AddTrustedNetworksPage();
            m.Show();

        }

        /// <summary>
        /// Returns to the existing main window rather than creating one, after storing the position
        /// for it.
        /// </summary>
        private void backButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;
            this.Hide();
            MainWindow.AppWindow.Show();

        }

        /// <summary>
        /// Opens the context menu attached to mainMenu, anchored to that element.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ContextMenu cm = this.mainMenu.ContextMenu;
            cm.PlacementTarget = this.mainMenu;
            cm.IsEnabled = true;
            cm.IsOpen = true;
        }

        /// <summary>
        /// Before navigating, this records the main window's large logo source in HelperFunctions.
        /// When HelperFunctions.control is true, it only shows the message and this window stays
        /// open.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {

            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;
            HelperFunctions.largeLogoImage = MainWindow.AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            if (HelperFunctions.control)
            {
                System.Windows.MessageBox.Show("Your Administrator has disabled modifying Privatise settings in order to ensure your security against snooping or DNS hijacking. Please contact your Administrator for more information.", "", MessageBoxButton.OK);

            }
            else
            {
                this.Hide();
                Settings settings = new Settings();
                settings.Show();
            }


        }

        /// <summary>
        /// Same position and logo hand-off as the settings item, then opens About.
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
        /// Same position and logo hand-off, then opens Activation.
        /// </summary>
        private void MenuItem_Click_2(object sender, RoutedEventArgs e)
        {
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;
            HelperFunctions.largeLogoImage = MainWindow.AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            this.Hide();
            Activation activation = new Activation();
            activation.Show();
        }

        /// <summary>
        /// Same position and logo hand-off, then opens Support.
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
        /// Builds a fresh TrustedNetworks. Its constructor replaces AppWindow, reloads the list and
        /// checks permissions again. The position is stored first so the new window opens where
        /// this one was.
        /// </summary>
        private void MenuItem_Click_4(object sender, RoutedEventArgs e)
        {
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;
            HelperFunctions.largeLogoImage = MainWindow.AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            TrustedNetworks trustedNetworks = new TrustedNetworks();
            trustedNetworks.Show();
            this.Hide();
        }

        /// <summary>
        /// The preview mouse-down handler runs before this click. So currentConnection already
        /// holds the row under the pointer when the "(G)" check reads it.
        /// </summary>
        private void lvDataBinding_Click(object sender, RoutedEventArgs e)
        {
            var clicked = (e.OriginalSource as FrameworkElement).DataContext as Connection;

            // SSIDs shorter than three characters are compared whole. For example, "(G) Home"
            // gives "(G)", while "ab" stays "ab".
            string selected = currentConnection.SSID.Length < 3 ? currentConnection.SSID : currentConnection.SSID.Substring(0, 3);


            System.Console.WriteLine("FIRST 3 CHARACTERS: " + selected);
            if (selected == "(G)")
            {
                Xceed.Wpf.Toolkit.MessageBox.Show("This is a global Trusted Network andcan only be removed by the group administrator.", "Privatise", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }



            // Collects the saved entries to keep. It replaces Macs only when Macs holds at least
            // one entry.
            StringCollection removedMacs = new System.Collections.Specialized.StringCollection();

            MessageBoxResult mbr = Xceed.Wpf.Toolkit.MessageBox.Show("Are you sure you want to remove " + clicked.SSID + " (" + clicked.BSSID + ") from Trusted Networks?", "", MessageBoxButton.YesNo);
            Console.WriteLine(clicked.SSID + "," + clicked.BSSID);

            if (mbr == MessageBoxResult.Yes) { 
                

                if (Properties.Settings.Default.Macs != null && Properties.Settings.Default.Macs.Count != 0)
                {
                    foreach (string s in Properties.Settings.Default.Macs)
                    {
                        string[] items = s.Split(',');

                        // Every entry whose SSID and BSSID both match is dropped, so duplicates go
                        // together.
                        if (items[0] == clicked.SSID && items[1] == clicked.BSSID)
                        {
                            
                        }
                        else
                        {
                            removedMacs.Add(s);
                        }

                    }
                    Properties.Settings.Default.Macs = removedMacs;
                    Properties.Settings.Default.Save();
                }

                    // This runs even when no saved entries exist, rewriting tmacs.txt without
                    // lines equal to the BSSID once their dashes are stripped, as they are shown.
                    File.WriteAllLines(HelperFunctions.PrivatiseAppDirectory + "\\tmacs.txt", File.ReadLines(HelperFunctions.PrivatiseAppDirectory + "\\tmacs.txt").Where(l => l.Replace("-", string.Empty) != clicked.BSSID).ToList());

                // Selects the clicked row's container so SelectedItem points at it, then removes
                // that row by its index.
                var item = lvDataBinding.ItemContainerGenerator.ContainerFromItem(clicked) as ListViewItem;
                item.IsSelected = true;
                lvDataBinding.Items.RemoveAt(lvDataBinding.Items.IndexOf(lvDataBinding.SelectedItem));
                Console.WriteLine("removed");
            }

        }


        /// <summary>
        /// Records the row under the pointer before any click handler runs. The remove button
        /// becomes visible even when the press lands outside a row.
        /// </summary>
        private void lvDataBinding_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {


            var clicked = (e.OriginalSource as FrameworkElement).DataContext as Connection;

            if (clicked != null)
            {
                System.Console.WriteLine(clicked.SSID + "," + clicked.BSSID);
                currentConnection = clicked;
            }


            remove.Visibility = Visibility.Visible;

            var item = sender as ListViewItem;
            if (item != null)
            {
                if (item.IsSelected)
                {
                    System.Console.WriteLine(item.ToString());
                }
            }
        }

        /// <summary>
        /// Removes currentConnection from the saved entries after a Yes, then removes the selected
        /// row from the view.
        /// </summary>
        private void remove_Click(object sender, RoutedEventArgs e)
        {

            StringCollection removedMacs = new System.Collections.Specialized.StringCollection();
            MessageBoxResult mbr = Xceed.Wpf.Toolkit.MessageBox.Show("Are you sure you want to remove " + currentConnection.SSID + " (" + currentConnection.BSSID + ") from your list of Trusted Networks?", "Privatise", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (mbr == MessageBoxResult.Yes)
            {
                // This path updates only the saved entries, not tmacs.txt. It removes whichever
                // row is currently selected, if any.
                if (Properties.Settings.Default.Macs != null)
                foreach (string s in Properties.Settings.Default.Macs)
                {
                    string[] items = s.Split(',');

                    // Matches on both SSID and BSSID, dropping every equal entry. All other
                    // entries are copied into the new collection.
                    if (items[0] == currentConnection.SSID && items[1] == currentConnection.BSSID)
                    {
                    }
                    else
                    {
                        removedMacs.Add(s);
                    }


                }
                // When Macs was null, the loop is skipped and an empty collection is saved in its
                // place.
                Properties.Settings.Default.Macs = removedMacs;
                Properties.Settings.Default.Save();

                if (lvDataBinding.SelectedItem != null)
                {
                    lvDataBinding.Items.RemoveAt(lvDataBinding.Items.IndexOf(lvDataBinding.SelectedItem));
                }

                // The button stays hidden until the next mouse-down in the list shows it again.
                remove.Visibility = Visibility.Hidden;
            }


        }

        /// <summary>
        /// Persists the flag at once, then reloads the settings from storage.
        /// </summary>
        private void ethernetTrusted_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            Properties.Settings.Default.trustEthernet = true;
            Properties.Settings.Default.Save();
            Properties.Settings.Default.Reload();


        }

        /// <summary>
        /// Mirrors the checked handler, storing false.
        /// </summary>
        private void ethernetTrusted_Unchecked(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.trustEthernet = false;
            Properties.Settings.Default.Save();
            Properties.Settings.Default.Reload();
        }
    }
}
