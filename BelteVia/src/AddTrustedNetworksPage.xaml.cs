/*
 * Shows a window listing the network the machine is currently on and lets the user add it to the
 * trusted list. The constructor places the window, starts a shared background loop that keeps its
 * icon in step with the main window, and calls getSSID to build the single Connection held in
 * _default, which the list shows preselected. The add handler stores _default as a bare hardware
 * address line in tmacs.txt when HelperFunctions.ETHERNET is set, or otherwise as an "SSID,BSSID"
 * entry in the Macs user setting, then calls CheckNetwork.checkNetworks. Menu handlers save the
 * window position in HelperFunctions so the next window opens at the same place, then hide this
 * one.
 */
namespace BelteVia
{
    using NativeWifi;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Interop;
    using Xceed.Wpf.Toolkit;

    public partial class AddTrustedNetworksPage : Window
    {
        private List<Connection> items = new List<Connection>();
        /// <summary>
        /// The one network this page can add; stays null when neither the Wi-Fi query nor the
        /// cgm.txt fallback yields an address.
        /// </summary>
        private Connection _default = null;
        Collection<string> ConnectedSSIDs = new Collection<string>();
        Collection<string> ConnectedMacs = new Collection<string>();
        Collection<string> NetworkDetails = new Collection<string>();

        /// <summary>
        /// Most recently constructed page; setIcon writes the icon onto whichever instance this
        /// points to.
        /// </summary>
        public static AddTrustedNetworksPage AppWindow;
        /// <summary>
        /// Static, so one icon loop serves all instances and a new one starts only when none is
        /// running.
        /// </summary>
        private static Thread iconThread;

        /// <summary>
        /// Fills _default, preferring the address stored in cgm.txt when HelperFunctions.ETHERNET
        /// is set and otherwise the first wireless interface's current association. Any exception
        /// in either path drops to the catch, which retries the cgm.txt read.
        /// </summary>
        public void getSSID()
        {
            try
            {
                if (HelperFunctions.ETHERNET)
                {
                    // FileInfo.Length throws when the file is missing, which sends control to the
                    // catch; an empty file instead falls through to the Wi-Fi query.
                    if (new FileInfo(HelperFunctions.PrivatiseAppDirectory + "\\cgm.txt").Length > 0)
                    {
                        //file exists - read mac from file
                        string macRetrieve = File.ReadAllText(HelperFunctions.PrivatiseAppDirectory + "\\cgm.txt");
                        //removal of dashes, so the mac is format is the same dependant on login/logout
                        string output = macRetrieve.Replace("-", string.Empty);
                        Console.WriteLine(output);
                        // For example "AA-BB-CC-11-22-33" becomes "AABBCC112233", the same form
                        // PhysicalAddress.ToString gives for a Wi-Fi BSSID.
                        _default = new Connection { SSID = "Ethernet", BSSID = output, Trusted = "false" };
                        return;
                    }
                }
                //VISTA AND ABOVE - USES WLAN
                WlanClient client = new WlanClient();//WLAN client

                foreach (WlanClient.WlanInterface wlanIface in client.Interfaces)
                {
                    Wlan.WlanAssociationAttributes connection = wlanIface.CurrentConnection.wlanAssociationAttributes;
                    PhysicalAddress BSSID = connection.Dot11Bssid;

                    //Returns array of SSID (bytes) - converts to ASCII
                    Wlan.Dot11Ssid ssid = wlanIface.CurrentConnection.wlanAssociationAttributes.dot11Ssid;
                    // Only the first SSIDLength bytes of the SSID buffer are decoded; bytes above
                    // 127 come out as '?' under ASCII.
                    ConnectedSSIDs.Add(new String(Encoding.ASCII.GetChars(ssid.SSID, 0, (int)ssid.SSIDLength)));
                    ConnectedMacs.Add(BSSID.ToString());
                }
                // The first interface enumerated wins. With no interfaces the [0] read throws,
                // landing in the catch and its cgm.txt fallback.
                Console.WriteLine(ConnectedSSIDs[0]);
                Console.WriteLine(ConnectedMacs[0]);
                _default = new Connection { SSID = ConnectedSSIDs[0], BSSID = ConnectedMacs[0], Trusted = "false" };
            }
            catch
            {
                // Existence is checked before Length here, so a missing or empty file leaves
                // _default null instead of throwing again.
                if (File.Exists(HelperFunctions.PrivatiseAppDirectory + "\\cgm.txt") && new FileInfo(HelperFunctions.PrivatiseAppDirectory + "\\cgm.txt").Length > 0)
                {
                    //file exists - read mac from file
                    string macRetrieve = File.ReadAllText(HelperFunctions.PrivatiseAppDirectory + "\\cgm.txt");
                    //removal of dashes, so the mac is format is the same dependant on login/logout
                    string output = macRetrieve.Replace("-", string.Empty);
                    Console.WriteLine(output);
                    _default = new Connection { SSID = "Ethernet", BSSID = output, Trusted = "false" };
                }
            }
        }

        /// <summary>
        /// Marks the current network as already trusted; it is only ever set to true, so once set
        /// it stays set for this window.
        /// </summary>
        bool exists = false;
        public AddTrustedNetworksPage()
        {
            Rect workingArea = SystemParameters.WorkArea;
            // Width and Height come from the XAML, so they are read after it is loaded.
            InitializeComponent();

             // -10000 means no window has saved a position yet; the page is then anchored to the
             // bottom-right of the work area, e.g. a 1920×1040 work area and a 300×400 window give
             // Left 1620, Top 640.
             if (HelperFunctions.topLocation == -10000)
            {
                HelperFunctions.leftLocation = workingArea.Right - Width;
                HelperFunctions.topLocation = workingArea.Bottom - Height;
                Left = HelperFunctions.leftLocation;
                Top = HelperFunctions.topLocation;
            }
            else
            {
                Left = HelperFunctions.leftLocation;
                Top = HelperFunctions.topLocation;
            }
            
            lvDataBinding.Items.Clear();

            // Assigned before the icon thread starts so its first pass has a window to update.
            AppWindow = this;

            // This is a background thread so it cannot keep the process alive after the UI closes.
            // One loop serves every page, since it updates AppWindow.
            if (iconThread == null || !iconThread.IsAlive)
            {
                iconThread = new Thread(setIcon);
                iconThread.IsBackground = true;
                iconThread.Start();
            }
            getSSID();
            // Adds _default, which may be null when getSSID found nothing, as the list's only item
            // and selects it; the add handler's selection check relies on this.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                lvDataBinding.Items.Add(_default);
                lvDataBinding.SelectedItem = _default;
            }));
        }

        /// <summary>
        /// Every two seconds copies the main window's icon onto AppWindow, blocking on
        /// Dispatcher.Invoke until the UI thread has run the copy; the loop ends once
        /// Application.Current is null.
        /// </summary>
        private static void setIcon()
        {
            bool signal = true;
            while (signal)
            {
                if (Application.Current == null)
                {
                    signal = false;
                    break;
                }
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    AppWindow.Icon = MainWindow.AppWindow.Icon;
                }));
                Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// Only logs; nothing is added or changed.
        /// </summary>
        private void trustedNetworks_Click(object sender, MouseButtonEventArgs e)
        {
            Console.WriteLine("test");
            if (lvDataBinding.SelectedItems.Count > 0)
            {
                Console.WriteLine("more than one selected");
            }
        }

        /// <summary>
        /// Same logging as the mouse overload of trustedNetworks_Click; nothing is added here.
        /// </summary>
        private void trustedNetworks_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Console.WriteLine("test");
            if (lvDataBinding.SelectedItems.Count > 0)
            {
                Console.WriteLine("more than one selected");
            }
        }

        /// <summary>
        /// Saving Top and Left first lets the main window and later pages reuse this position; the
        /// page is hidden, not closed.
        /// </summary>
        private void backButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            HelperFunctions.topLocation = Top;
            HelperFunctions.leftLocation = Left;
            this.Hide();
            MainWindow.AppWindow.Show();
        }

        /// <summary>
        /// Opens the menu on any mouse button, anchored to mainMenu rather than the pointer.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ContextMenu cm = mainMenu.ContextMenu;
            cm.PlacementTarget = mainMenu;
            cm.IsEnabled = true;
            cm.IsOpen = true;
        }

        /// <summary>
        /// Saves position and the main window's large logo source for the next window. When
        /// HelperFunctions.control is set, the user only sees the notice and this page stays open.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            HelperFunctions.topLocation = Top;
            HelperFunctions.leftLocation = Left;
            HelperFunctions.largeLogoImage = MainWindow.AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            if (HelperFunctions.control)
            {
                System.Windows.MessageBox.Show("Your Administrator has disabled modifying Privatise settings in order to ensure your security against snooping or DNS hijacking. Please contact your Administrator for more information.", "", MessageBoxButton.OK);
            }
            else
            {
                Hide();
                Settings SettingsWindow = new Settings();
                SettingsWindow.Show();
            }
        }

        /// <summary>
        /// Same hand-off as MenuItem_Click without the control check, opening About.
        /// </summary>
        private void MenuItem_Click_1(object sender, RoutedEventArgs e)
        {
            HelperFunctions.topLocation = Top;
            HelperFunctions.leftLocation = Left;
            HelperFunctions.largeLogoImage = MainWindow.AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            Hide();
            About AboutWindow = new About();
            AboutWindow.Show();
        }

        /// <summary>
        /// Same hand-off, opening Activation.
        /// </summary>
        private void MenuItem_Click_2(object sender, RoutedEventArgs e)
        {
            HelperFunctions.topLocation = Top;
            HelperFunctions.leftLocation = Left;
            HelperFunctions.largeLogoImage = MainWindow.AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            Hide();
            Activation ActivateWindow = new Activation();
            ActivateWindow.Show();
        }

        /// <summary>
        /// Same hand-off, opening Support.
        /// </summary>
        private void MenuItem_Click_3(object sender, RoutedEventArgs e)
        {
            HelperFunctions.topLocation = Top;
            HelperFunctions.leftLocation = Left;
            HelperFunctions.largeLogoImage = MainWindow.AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            Hide();
            Support SupportWindow = new Support();
            SupportWindow.Show();
        }

        /// <summary>
        /// Same hand-off to TrustedNetworks, except the new window is shown before this one hides.
        /// </summary>
        private void MenuItem_Click_4(object sender, RoutedEventArgs e)
        {
            HelperFunctions.topLocation = Top;
            HelperFunctions.leftLocation = Left;
            HelperFunctions.largeLogoImage = MainWindow.AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            TrustedNetworks macsWindow = new TrustedNetworks();
            macsWindow.Show();
            this.Hide();
        }

        /// <summary>
        /// Adds _default to the store matching the current link: on Ethernet its address is
        /// appended to tmacs.txt after the admin list and the file are checked; on Wi-Fi the
        /// "SSID,BSSID" entry is merged into the Macs setting after a confirmation.
        /// </summary>
        private void trustedNetworks_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string macPath = HelperFunctions.PrivatiseAppDirectory + "\\tmacs.txt";
                StringCollection stringCollection;
                // This loop only ever sets wifiEnabled to true, never back to false. Only an up
                // Wireless80211 interface counts as wireless.
                foreach (NetworkInterface netInterfaces in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (netInterfaces.OperationalStatus == OperationalStatus.Up)
                    {
                        Console.WriteLine(netInterfaces.NetworkInterfaceType.ToString());
                        // Compares the enum name as text, which matches exactly
                        // NetworkInterfaceType.Wireless80211.
                        if (netInterfaces.NetworkInterfaceType.ToString() == "Wireless80211")
                        {
                            CheckNetwork.wifiEnabled = true;
                        }
                    }
                }
                //now, see if ethernet is only UP
                if (!CheckNetwork.wifiEnabled)
                {
                    // This handler only ever sets ETHERNET, never clears it.
                    HelperFunctions.ETHERNET = true;
                }
                if (HelperFunctions.ETHERNET)
                {
                    // An administrator entry with the same hardware address blocks the add before
                    // the local file is read.
                    if (HelperFunctions.globalTrustedNetworks != null)
                    {
                        foreach (var netDets in HelperFunctions.globalTrustedNetworks)
                        {
                            if (netDets.bssid.ToString() == _default.BSSID)
                            {
                                Xceed.Wpf.Toolkit.MessageBox.Show("This network has already been added by your administrator as Trusted.", "Privatise", MessageBoxButton.OK, MessageBoxImage.Warning);
                                return;
                            }
                        }
                    }
                    Console.WriteLine("ADDING ETHERNET");
                    // Contains is a substring test over the whole file, so the address matches
                    // wherever it appears in the text, not only as a full line.
                    if (File.Exists(macPath) && File.ReadAllText(macPath).Contains(_default.BSSID))
                    {
                        Xceed.Wpf.Toolkit.MessageBox.Show("This network is already trusted.", "Privatise", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    MessageBoxResult result1 = Xceed.Wpf.Toolkit.MessageBox.Show("Are you sure you want to add " + _default.SSID + " (" + _default.BSSID + ") to Trusted Networks?", "Privatise", MessageBoxButton.YesNo, MessageBoxImage.Question);
                        if (result1 == MessageBoxResult.Yes)
                    {
                        // One address per line; AppendText creates tmacs.txt if it does not exist.
                        using (StreamWriter sw = File.AppendText(macPath))
                        {
                            sw.WriteLine(_default.BSSID);
                        }
                        CheckNetwork.checkNetworks();
                    }
                    // Returns on either answer, so the Wi-Fi path and its checkNetworks call below
                    // never run for Ethernet; declining skips the re-check.
                    return;
                }
                // The current network's entry goes first, so after a save it leads the stored
                // list.
                stringCollection = new StringCollection();
                if (_default != null)
                {
                    stringCollection.Add(_default.SSID + "," + _default.BSSID);
                }
                // A missing or empty setting is replaced with an empty collection so the merge
                // loop below can enumerate it.
                if (BelteVia.Properties.Settings.Default.Macs == null || BelteVia.Properties.Settings.Default.Macs.Count == 0)
                {
                    BelteVia.Properties.Settings.Default.Macs = new StringCollection();
                }
                if (HelperFunctions.globalTrustedNetworks != null)
                {
                    foreach (var netDets in HelperFunctions.globalTrustedNetworks)
                    {
                        if (_default != null && netDets.bssid.ToString() == _default.BSSID)
                        {
                            exists = true;
                        }
                    }
                }
                // Merges saved entries behind the new one and flags a duplicate when a saved entry
                // equals it exactly. With saved "Home,AABB" and "Cafe,1122" and a current
                // "Home,AABB", the result is those two entries and exists is true. The whole
                // "SSID,BSSID" string is compared, so the same address under another name counts
                // as new.
                foreach (String network in BelteVia.Properties.Settings.Default.Macs)
                {
                    if (!stringCollection.Contains(network))
                    {
                        
                        stringCollection.Add(network);
                        Console.WriteLine("doesn't exist");
                    }
                    else
                    {
                        Console.WriteLine("EXISTS already");
                        exists = true;
                    }
                }
                Console.WriteLine("test");
                // The constructor fills the list with _default alone, so this checks that the user
                // left it selected.
                if (lvDataBinding.SelectedItems.Count > 0 && _default != null)
                {
                    Console.WriteLine("more than one selected");
                    if (!exists)
                    { 
                        MessageBoxResult result = Xceed.Wpf.Toolkit.MessageBox.Show("Are you sure you want to add " + _default.SSID + " (" + _default.BSSID + ") to Trusted Networks?", "Privatise", MessageBoxButton.YesNo, MessageBoxImage.Question);
                        if (result == MessageBoxResult.Yes)
                        {
                            Console.WriteLine("affirmative");
                            // User clicked yes so we save the entry
                            BelteVia.Properties.Settings.Default.Macs = stringCollection;
                            BelteVia.Properties.Settings.Default.Save();
                            foreach (String network in BelteVia.Properties.Settings.Default.Macs)
                            {
                                // Each entry splits into the name at index 0 and the address at
                                // index 1.
                                String[] details = network.Split(',');
                                Console.WriteLine("SSID: " + details[0]);
                                Console.WriteLine("BSSID " + details[1]);
                            }
                        }
                        else
                        {
                            Console.WriteLine("no");
                            // User clicked no so don't save
                        }
                    }
                    else
                    {
                        Xceed.Wpf.Toolkit.MessageBox.Show("This network is already trusted.", "Privatise", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                else
                {
                    Xceed.Wpf.Toolkit.MessageBox.Show("Please select the network you'd like to add.", "Privatise", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                // Runs after the Wi-Fi path whatever the user chose.
                CheckNetwork.checkNetworks();
            }
            catch (Exception ex)
            {
                // Every failure in this handler, including file or settings errors, is logged and
                // shown to the user.
                PrivatiseLog.Write("Something went wrong addeing Trusted Network: " + ex);
                Xceed.Wpf.Toolkit.MessageBox.Show("The network could not be added to Trusted Networks.", "Privatise", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        
        /// <summary>
        /// Saves position, opens a fresh TrustedNetworks window and hides this page.
        /// </summary>
        private void returnToTrusted_Click(object sender, RoutedEventArgs e)
        {
            HelperFunctions.topLocation = Top;
            HelperFunctions.leftLocation = Left;
            TrustedNetworks macsWindow = new TrustedNetworks();
            macsWindow.Show();
            this.Hide();
        }
    }
}
