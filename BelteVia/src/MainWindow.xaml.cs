/*
 * Runs the main window of a VPN client. It turns the static connectionStatus string into a red,
 * yellow or green look for the button, logo, tray icon and window icon, and it starts or stops
 * connections through OpenVPNController and ServerList on background tasks. A main-button click
 * branches on that status and on the ServerList flags to choose a dedicated server, a chosen
 * country, an MSP company or an automatic pick. The menu entries added here all route to
 * item_Click, which decides from the clicked header. setMainButtonSuccess and
 * OpenVPNDisconnectedGUI end a connect or disconnect by removing the connecting animation, and
 * closing only hides the window after storing its position in HelperFunctions.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using Xceed.Wpf.Toolkit;
using Point = System.Windows.Point;

namespace BelteVia
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static handle to the window, assigned in the constructor after the position is set.
        /// startOpenVPN and setMainButtonSuccess call FindResource and set Icon through it, so they
        /// throw a NullReferenceException if no window has been constructed yet.
        /// </summary>
        public static MainWindow AppWindow;
        /// <summary>
        /// Holds one of "disconnected", "connecting" or "connected". The click and hover handlers
        /// compare against these exact strings, so any other value makes them do nothing.
        /// </summary>
        public static string connectionStatus = "disconnected";
        /// <summary>
        /// Set to the header of a country chosen in item_Click when the MSP list is off. While it
        /// is non-null and defaultServer is false, a click on the main button takes the country
        /// branch.
        /// </summary>
        public static string country = null;
        /// <summary>
        /// Header of the last clicked menu entry. This can be "Auto", "Default", a country name or
        /// a company name.
        /// </summary>
        public static string currentCountry;
        public static bool startingOpenVPN;
        /// <summary>
        /// Stays null until the Settings window is opened from the menu. Once it is set, every logo
        /// colour change here is also applied to Settings.AppWindow.settingsLogo.
        /// </summary>
        public static Settings settingsPage = null;
        public static About aboutPage = null;
        /// <summary>
        /// When true, a stored country is ignored by the main button, so the click falls through to
        /// the MSP or automatic branch.
        /// </summary>
        public static bool defaultServer = false;
        /// <summary>
        /// The "Auto" entry at the top of the location menu. changeLocationFlag replaces its icon
        /// with the flag of the country that was picked automatically.
        /// </summary>
        public static MenuItem itemDefault = new MenuItem { Header = "Auto" };
        /// <summary>
        /// The "Default" entry of the company menu, added for each server whose type is
        /// "dedicated".
        /// </summary>
        public static MenuItem itemDefault2 = new MenuItem { Header = "Default"};

        /// <summary>
        /// Guards the subscription to the static SystemEvents.PowerModeChanged event. Constructing
        /// more windows would otherwise attach OnPowerChange again, and it would run once per
        /// subscription.
        /// </summary>
        public static bool powerEventOn = false;
        /// <summary>
        /// Records at suspend time whether the VPN was running.
        /// </summary>
        public static bool VpnWasOn = false;
        
        public MainWindow()
        {
            // Initialization has its own try so a XAML load failure is logged and the constructor
            // keeps going. Later steps that touch named elements may then throw and land in the
            // outer catch.
            try
            {
                InitializeComponent();
            }
            catch (Exception e)
            {
                PrivatiseLog.Write("something went wrong in initializating component " + e);
            }
            try
            {
                // Writes a fixed version string into user settings and persists it right away.
                Properties.Settings.Default.Version = "3.0.3";
                Properties.Settings.Default.Save();
                if (!powerEventOn)
                {
                    SystemEvents.PowerModeChanged += OnPowerChange;
                    powerEventOn = true;
                }

                Rect workingArea = System.Windows.SystemParameters.WorkArea;
                Properties.Settings.Default.Save();
                // Saving and then reloading makes the in-memory settings match what was just
                // written to disk.
                Properties.Settings.Default.Reload();
                // Both helper threads are background threads so they do not keep the process alive
                // after the UI exits.
                Thread logSize = new Thread(HelperFunctions.checkLogSize);
                logSize.IsBackground = true;
                logSize.Start();
                Thread checkTrustedNetworks = new Thread(HelperFunctions.checkGlobalTrustedNetworks);
                checkTrustedNetworks.IsBackground = true;
                checkTrustedNetworks.Start();
                // While topLocation still holds -10000, the window goes to the bottom-right corner
                // of the work area, and that spot is stored for next time. For example, a work
                // area with Right 1920 and Bottom 1040 and a 400 by 600 window gives Left 1520 and
                // Top 440. In every other case the stored position is reused.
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
                AppWindow = this;
                try
                {
                    // A failure in this step is logged and does not stop construction.
                    HelperFunctions.PrivatiseAppDirExists();
                }
                catch
                {
                    PrivatiseLog.Write("problem moving files");
                }
                // When the appStart setting is on, the window opens in the yellow "Finding Optimal
                // Connection" state. This call changes only the UI and starts no connection
                // itself.
                if (Properties.Settings.Default.appStart)
                {
                    OpenVPNConnectingGUI(true);

                }
            }
            catch (Exception e)
            {
                PrivatiseLog.Write("Something went wrong " + e);
            }
        }

        /// <summary>
        /// Acts only on Suspend: it remembers whether the VPN was on and then stops it. Resume and
        /// the other power modes pass through unchanged.
        /// </summary>
        public void OnPowerChange(object s, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Suspend:
                    if (OpenVPNController.VpnOn)
                    {
                        VpnWasOn = true;
                    }
                    else
                    {
                        VpnWasOn = false;
                    }
                    OpenVPNController.stopOpenVPN(false, false);
                    break;
            }
        }


        /// <summary>
        /// Marks both start flags before stopping any current connection (first argument true). It
        /// then shows the connecting state and runs the automatic server search on the thread pool
        /// so the UI thread stays free.
        /// </summary>
        public async void startOpenVPN()
        {
            OpenVPNController.startingOpenVPN = true;
            OpenVPNController.startingWireGuard = true;
            OpenVPNController.stopOpenVPN(true, false);
            // The storyboard is started with isControllable set to true. That is what allows
            // setMainButtonSuccess and OpenVPNDisconnectedGUI to stop it later with
            // Remove(mainButton).
            Storyboard sb = (Storyboard)AppWindow.FindResource("AnimationStory");
            // The large logo turns yellow only when HelperFunctions.activated is not "1". The
            // Settings logo is updated either way.
            if (HelperFunctions.activated != "1")
            {
                largeLogo.Source = new BitmapImage(new Uri(HelperFunctions.logoYellow));
            }
            if (settingsPage != null)
            {
                Settings.AppWindow.settingsLogo.Source = new BitmapImage(new Uri(HelperFunctions.logoYellow));
            }
            sb.Begin(mainButton, true);
            connectionStatus = "connecting";
            statusText.Text = "Securing & Encrypting Connection";
            AppWindow.Icon = new BitmapImage(new Uri("pack://application:,,/images/PrivatiseYellow.ico"));
            HelperFunctions.createOrChangeTrayIcon("pack://application:,,/images/PrivatiseYellow.ico");
            Console.WriteLine(connectionStatus);

            try
            {
                // Any exception from the search is rethrown at the await and logged here. This
                // method makes no UI change on failure.
                await Task.Run(() => ServerList.getFastestAutoServer());
            }
            catch(Exception e)
            {
                PrivatiseLog.Write("Error running getFastestAutoServer await " + e);
            }

        }

        /// <summary>
        /// Encodes the WPF image as BMP into memory and loads it as a GDI+ bitmap, then returns a
        /// copy. The copy is needed because a GDI+ bitmap built from a stream needs that stream for
        /// its lifetime, and both the stream and the temporary bitmap are disposed on return.
        /// </summary>
        private System.Drawing.Bitmap BitmapImage2Bitmap(BitmapImage bitmapImage)
        {
            using (MemoryStream outStream = new MemoryStream())
            {
                BitmapEncoder enc = new BmpBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bitmapImage));
                enc.Save(outStream);
                using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(outStream))
                {
                    return new System.Drawing.Bitmap(bitmap);
                }
            }
        }
        /// <summary>
        /// Builds a 32bpp premultiplied ARGB bitmap of the same pixel size and copies the source
        /// pixels straight into its locked buffer. Int32Rect.Empty means the whole source. The
        /// buffer size is Height times Stride, so a 100 by 50 image with a 400-byte stride gives
        /// 20000 bytes. Pixels are copied unconverted, so the source should already be in a
        /// matching 4-byte layout.
        /// </summary>
        private System.Drawing.Bitmap GetBitmap(BitmapSource source)
        {
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(
              source.PixelWidth,
              source.PixelHeight,
              System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            System.Drawing.Imaging.BitmapData data = bmp.LockBits(
              new System.Drawing.Rectangle(System.Drawing.Point.Empty, bmp.Size),
              System.Drawing.Imaging.ImageLockMode.WriteOnly,
              System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            source.CopyPixels(
              Int32Rect.Empty,
              data.Scan0,
              data.Height * data.Stride,
              data.Stride);
            bmp.UnlockBits(data);
            return bmp;
        }



        public void addMenuItemsToGeoButton(List<String> distinctGeoList)
        {

            // "Auto" is added first, so it always heads the menu, followed by the countries in
            // list order.
            itemDefault.Icon = new Image { Source = new BitmapImage(new Uri("images/questionmark.png", UriKind.Relative)) };
            itemDefault.Click += new RoutedEventHandler(item_Click);
            geoContextMenu.Items.Add(itemDefault);

            // Only the ten country names in the switch produce entries. Any other name is skipped
            // without a message, and existing menu items are kept, so each call appends to the
            // menu.
            foreach (string s in distinctGeoList)
            {
                switch (s)
                {
                    case "Israel":
                        var Item1 = new MenuItem { Header = s };
                        Item1.Icon = new Image { Source = new BitmapImage(new Uri("images/il.png", UriKind.Relative)) };
                        Item1.Click += new RoutedEventHandler(item_Click);
                        geoContextMenu.Items.Add(Item1);
                        break;
                    case "United States":
                        var Item2 = new MenuItem { Header = s };
                        Item2.Icon = new Image { Source = new BitmapImage(new Uri("images/us.png", UriKind.Relative)) };
                        Item2.Click += new RoutedEventHandler(item_Click);
                        geoContextMenu.Items.Add(Item2);
                        break;
                    case "Australia":
                        var Item3 = new MenuItem { Header = s };
                        Item3.Icon = new Image { Source = new BitmapImage(new Uri("images/au.png", UriKind.Relative)) };
                        Item3.Click += new RoutedEventHandler(item_Click);
                        geoContextMenu.Items.Add(Item3);
                        break;
                    case "Canada":
                        var Item4 = new MenuItem { Header = s };
                        Item4.Icon = new Image { Source = new BitmapImage(new Uri("images/ca.png", UriKind.Relative)) };
                        Item4.Click += new RoutedEventHandler(item_Click);
                        geoContextMenu.Items.Add(Item4);
                        break;
                    case "United Kingdom":
                        var Item5 = new MenuItem { Header = s };
                        Item5.Icon = new Image { Source = new BitmapImage(new Uri("images/gb.png", UriKind.Relative)) };
                        Item5.Click += new RoutedEventHandler(item_Click);
                        geoContextMenu.Items.Add(Item5);
                        break;
                    case "India":
                        var Item6 = new MenuItem { Header = s };
                        Item6.Icon = new Image { Source = new BitmapImage(new Uri("images/in.png", UriKind.Relative)) };
                        Item6.Click += new RoutedEventHandler(item_Click);
                        geoContextMenu.Items.Add(Item6);
                        break;
                    case "Netherlands":
                        var Item7 = new MenuItem { Header = s };
                        Item7.Icon = new Image { Source = new BitmapImage(new Uri("images/nl.png", UriKind.Relative)) };
                        Item7.Click += new RoutedEventHandler(item_Click);
                        geoContextMenu.Items.Add(Item7);
                        break;
                    case "Romania":
                        var Item8 = new MenuItem { Header = s };
                        Item8.Icon = new Image { Source = new BitmapImage(new Uri("images/ro.png", UriKind.Relative)) };
                        Item8.Click += new RoutedEventHandler(item_Click);
                        geoContextMenu.Items.Add(Item8);
                        break;
                    case "France":
                        var Item9 = new MenuItem { Header = s };
                        Item9.Icon = new Image { Source = new BitmapImage(new Uri("images/fr.png", UriKind.Relative)) };
                        Item9.Click += new RoutedEventHandler(item_Click);
                        geoContextMenu.Items.Add(Item9);
                        break;
                    case "Germany":
                        var Item10 = new MenuItem { Header = s };
                        Item10.Icon = new Image { Source = new BitmapImage(new Uri("images/de.png", UriKind.Relative)) };
                        Item10.Click += new RoutedEventHandler(item_Click);
                        geoContextMenu.Items.Add(Item10);
                        break;
                }
            }
        }

        /// <summary>
        /// Adds one company-menu entry per ServerList.serverList element, in list order, all with
        /// the question-mark icon. Dedicated servers add the shared "Default" entry, and entries
        /// whose number is "0" through "10" add an entry headed by their company. Any other number
        /// is skipped.
        /// </summary>
        public void addMenuItemsToMSPButton()
        {

            foreach (ServerList sl in ServerList.serverList)
            {
                // The dedicated test comes first, so a dedicated entry never gets a company entry,
                // whatever its number.
                if(sl.type == "dedicated")
                {
                    itemDefault2.Icon = new Image { Source = new BitmapImage(new Uri("images/questionmark.png", UriKind.Relative)) };
                    itemDefault2.Click += new RoutedEventHandler(item_Click);
                    mspContextMenu.Items.Add(itemDefault2);
                }
                else if (sl.number == "0")
                {
                    var company = sl.company.ToString();
                    var Item0 = new MenuItem { Header = company };
                    Item0.Icon = new Image { Source = new BitmapImage(new Uri("images/questionmark.png", UriKind.Relative)) };
                    Item0.Click += new RoutedEventHandler(item_Click);
                    mspContextMenu.Items.Add(Item0);
                }
                else if (sl.number == "1")
                {
                    var company = sl.company.ToString();
                    var Item1 = new MenuItem { Header = company };
                    Item1.Icon = new Image { Source = new BitmapImage(new Uri("images/questionmark.png", UriKind.Relative)) };
                    Item1.Click += new RoutedEventHandler(item_Click);
                    mspContextMenu.Items.Add(Item1);
                }
                else if (sl.number == "2")
                {
                    var company = sl.company.ToString();
                    var Item2 = new MenuItem { Header = company };
                    Item2.Icon = new Image { Source = new BitmapImage(new Uri("images/questionmark.png", UriKind.Relative)) };
                    Item2.Click += new RoutedEventHandler(item_Click);
                    mspContextMenu.Items.Add(Item2);
                }
                else if (sl.number == "3")
                {
                    var company = sl.company.ToString();
                    var Item3 = new MenuItem { Header = company };
                    Item3.Icon = new Image { Source = new BitmapImage(new Uri("images/questionmark.png", UriKind.Relative)) };
                    Item3.Click += new RoutedEventHandler(item_Click);
                    mspContextMenu.Items.Add(Item3);
                }
                else if (sl.number == "4")
                {
                    var company = sl.company.ToString();
                    var Item4 = new MenuItem { Header = company };
                    Item4.Icon = new Image { Source = new BitmapImage(new Uri("images/questionmark.png", UriKind.Relative)) };
                    Item4.Click += new RoutedEventHandler(item_Click);
                    mspContextMenu.Items.Add(Item4);
                }
                else if (sl.number == "5")
                {
                    var company = sl.company.ToString();
                    var Item5 = new MenuItem { Header = company };
                    Item5.Icon = new Image { Source = new BitmapImage(new Uri("images/questionmark.png", UriKind.Relative)) };
                    Item5.Click += new RoutedEventHandler(item_Click);
                    mspContextMenu.Items.Add(Item5);
                }
                else if (sl.number == "6")
                {
                    var company = sl.company.ToString();
                    var Item6 = new MenuItem { Header = company };
                    Item6.Icon = new Image { Source = new BitmapImage(new Uri("images/questionmark.png", UriKind.Relative)) };
                    Item6.Click += new RoutedEventHandler(item_Click);
                    mspContextMenu.Items.Add(Item6);
                }
                else if (sl.number == "7")
                {
                    var company = sl.company.ToString();
                    var Item7 = new MenuItem { Header = company };
                    Item7.Icon = new Image { Source = new BitmapImage(new Uri("images/questionmark.png", UriKind.Relative)) };
                    Item7.Click += new RoutedEventHandler(item_Click);
                    mspContextMenu.Items.Add(Item7);
                }
                else if (sl.number == "8")
                {
                    var company = sl.company.ToString();
                    var Item8 = new MenuItem { Header = company };
                    Item8.Icon = new Image { Source = new BitmapImage(new Uri("images/questionmark.png", UriKind.Relative)) };
                    Item8.Click += new RoutedEventHandler(item_Click);
                    mspContextMenu.Items.Add(Item8);
                }
                else if (sl.number == "9")
                {
                    var company = sl.company.ToString();
                    var Item9 = new MenuItem { Header = company };
                    Item9.Icon = new Image { Source = new BitmapImage(new Uri("images/questionmark.png", UriKind.Relative)) };
                    Item9.Click += new RoutedEventHandler(item_Click);
                    mspContextMenu.Items.Add(Item9);
                }
                else if (sl.number == "10")
                {
                    var company = sl.company.ToString();
                    var Item10 = new MenuItem { Header = company };
                    Item10.Icon = new Image { Source = new BitmapImage(new Uri("images/questionmark.png", UriKind.Relative)) };
                    Item10.Click += new RoutedEventHandler(item_Click);
                    mspContextMenu.Items.Add(Item10);
                }
            }
        }


        /// <summary>
        /// Showing this button also makes setMainButtonSuccess update the flag once a connection
        /// succeeds.
        /// </summary>
        public void enableGeo()
        {

            flagAndLocationButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Makes the company list visible; its menu is opened by MSPCompanyList_MouseDown.
        /// </summary>
        public void enableMSP()
        {

            MSPCompanyList.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Switches to the connected, green state. The flag is refreshed from
        /// ServerList.bestServer.country_name only while the location button is visible.
        /// </summary>
        public void setMainButtonSuccess()
        {
            if (flagAndLocationButton.Visibility == Visibility.Visible)
            {
                changeLocationFlag(ServerList.bestServer.country_name);
            }
            Storyboard sb = (Storyboard)AppWindow.FindResource("AnimationStory");
            // Stops the connecting animation so the static green image is shown instead.
            sb.Remove(mainButton);
            try
            {
                mainButton.Source = new BitmapImage(new Uri("/images/green_button.png", UriKind.Relative));
                // The "Unblock Assist Active" label appears only when trySecureTCP is set.
                // OpenVPNDisconnectedGUI hides it again.
                if (OpenVPNController.trySecureTCP)
                {
                    unblock.Text = "Unblock Assist Active";
                    unblock.Visibility = Visibility.Visible;
                }
                modeText.Text = "Connection Secured";
                statusText.Text = "You are protected";
                // connectionStatus changes only after the image and text updates. If an earlier
                // step in this try throws, the status stays "connecting" and the error is only
                // logged.
                connectionStatus = "connected";
                HelperFunctions.createOrChangeTrayIcon("pack://application:,,/images/PrivatiseGreen.ico");
                largeLogo.Source = new BitmapImage(new Uri(HelperFunctions.logoGreen));
                if (settingsPage != null)
                {
                    Settings.AppWindow.settingsLogo.Source = new BitmapImage(new Uri(HelperFunctions.logoGreen));
                }
                AppWindow.Icon = new BitmapImage(new Uri("pack://application:,,/images/PrivatiseGreen.ico"));
            }
            catch (Exception e)
            {
                PrivatiseLog.Write("Error setting green success image: " + e);
            }
        }
        
        /// <summary>
        /// Switches to the disconnected, red state and hides the unblock label. It only changes the
        /// UI and does not stop a connection itself.
        /// </summary>
        public void OpenVPNDisconnectedGUI()
        {
            Storyboard sb = (Storyboard)this.FindResource("AnimationStory");
            sb.Remove(mainButton);
            mainButton.Source = new BitmapImage(new Uri("/images/red_button.png", UriKind.Relative));
            largeLogo.Source = new BitmapImage(new Uri(HelperFunctions.logoRed));
            if (settingsPage != null)
            {
                Settings.AppWindow.settingsLogo.Source = new BitmapImage(new Uri(HelperFunctions.logoRed));
            }
            modeText.Text = "Connection Insecure";
            unblock.Visibility = Visibility.Hidden;
            connectionStatus = "disconnected";
            statusText.Text = "Activate Privatise";
            HelperFunctions.createOrChangeTrayIcon("pack://application:,,/images/PrivatiseRed.ico");
            AppWindow.Icon = new BitmapImage(new Uri("pack://application:,,/images/PrivatiseRed.ico"));
            Console.WriteLine(connectionStatus);
        }
        /// <summary>
        /// Shows the connecting state only. Pass start as true at launch to show "Finding Optimal
        /// Connection" instead of the encrypting text.
        /// </summary>
        public void OpenVPNConnectingGUI(bool start = false)
        {
            Storyboard sb = (Storyboard)this.FindResource("AnimationStory");
            // The large logo turns yellow only when HelperFunctions.activated is not "5". The
            // Settings logo is updated either way.
            if (HelperFunctions.activated != "5")
            {
                largeLogo.Source = new BitmapImage(new Uri(HelperFunctions.logoYellow));
            }
            if (settingsPage != null)
            {
                Settings.AppWindow.settingsLogo.Source = new BitmapImage(new Uri(HelperFunctions.logoYellow));
            }
            sb.Begin(mainButton, true);
            connectionStatus = "connecting";
            if (start)
            {
                statusText.Text = "Finding Optimal Connection";
            }
            else
            {
                statusText.Text = "Securing & Encrypting Connection";
            }
            AppWindow.Icon = new BitmapImage(new Uri("pack://application:,,/images/PrivatiseYellow.ico"));
            HelperFunctions.createOrChangeTrayIcon("pack://application:,,/images/PrivatiseYellow.ico");
            Console.WriteLine(connectionStatus);

        }
        /// <summary>
        /// Handles the main button by branching on connectionStatus. "disconnected" starts a
        /// connection, "connecting" is ignored, and "connected" either restarts or disconnects.
        /// Work runs in Task.Run so the UI stays responsive while servers are searched or the
        /// tunnel is changed.
        /// </summary>
        private async void MainButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Console.WriteLine("clicked");
            Console.WriteLine(connectionStatus);
            Storyboard sb = (Storyboard)this.FindResource("AnimationStory");
            if (connectionStatus == "disconnected")
            {
                // These three flags are set before a manual connect, the same way item_Click sets
                // them for a chosen country or company.
                HelperFunctions.overrideTrusted = true;
                AddressChange.dontRunHandler = true;
                CheckNetwork.unTrustedConnect = false;
                largeLogo.Source = new BitmapImage(new Uri(HelperFunctions.logoYellow));

                if(settingsPage != null)
                {
                    Settings.AppWindow.settingsLogo.Source = new BitmapImage(new Uri(HelperFunctions.logoYellow));
                }
                
                sb.Begin(mainButton, true);
                connectionStatus = "connecting";
                statusText.Text = "Securing & Encrypting Connection";
                AppWindow.Icon = new BitmapImage(new Uri("pack://application:,,/images/PrivatiseYellow.ico"));
                HelperFunctions.createOrChangeTrayIcon("pack://application:,,/images/PrivatiseYellow.ico");
                Console.WriteLine(connectionStatus);
                // Branch order matters: a dedicated server wins, then a chosen country (only while
                // defaultServer is false), then the MSP list, and the automatic search comes last.
                // Each failure is logged and stopOpenVPN is called on the UI thread.
                if (ServerList.dedicatedServer)
                {
                    try
                    {
                        // A null bestServer makes the lambda throw inside the task. The exception
                        // surfaces at the await and is handled by the catch below.
                        await Task.Run(() => OpenVPNController.startOpenVPN(ServerList.bestServer.ip.ToString(), false, false, false));
                    }
                    catch(Exception ex)
                    {
                        PrivatiseLog.Write("Something went wrong getting servers: " + ex);
                        OpenVPNController.stopOpenVPN(false, false);
                        return;
                    }
                }
                else if(country != null && !defaultServer)
                {
                    try
                    {
                        // The country passed here comes from ServerList.bestServer.country_name,
                        // not from the country field tested above.
                        await Task.Run(() => ServerList.getFastestServerInCountry(ServerList.bestServer.country_name));

                    }
                    catch(Exception ex)
                    {
                        PrivatiseLog.Write("Something went wrong getting servers: " + ex);
                        OpenVPNController.stopOpenVPN(false, false);
                        return;
                    }
                }
                else if(ServerList.MSPList)
                {
                    try
                    {
                        await Task.Run(() => OpenVPNController.startOpenVPN(ServerList.bestServer.ip.ToString(), false, false, false));
                    }
                    catch(Exception ex)
                    {
                        PrivatiseLog.Write("Something went wrong getting servers: " + ex);
                        OpenVPNController.stopOpenVPN(false, false);
                        return;
                    }

                }
                else
                {
                    try
                    {
                        await Task.Run(() => ServerList.getFastestAutoServer());
                    }
                    catch(Exception ex)
                    {
                        PrivatiseLog.Write("Something went wrong getting servers: " + ex);
                        OpenVPNController.stopOpenVPN(false, false);
                    }
                }
            }
            else if (connectionStatus == "connecting")
            {
                // A click during connecting does nothing, so a second attempt cannot start and the
                // current one is not cancelled.
                return;
            }
            else if (connectionStatus == "connected")
            {
                HelperFunctions.overrideTrusted = true;
                CheckNetwork.unTrustedConnect = false;
                AddressChange.dontRunHandler = true;
                // With HelperFunctions.control set, a click while connected reconnects to the
                // current bestServer instead of disconnecting. The two awaits make the start wait
                // for the stop to finish, and the UI is not switched to red on this path.
                if (HelperFunctions.control)
                {
                    try
                    {
                        await Task.Run(() => OpenVPNController.stopOpenVPN(false, false));

                        await Task.Run(() => OpenVPNController.startOpenVPN(ServerList.bestServer.ip.ToString(), false, false, false));
                    }
                    catch(Exception ex)
                    {
                        PrivatiseLog.Write("Something went wrong restarting the connection: " + ex);
                        OpenVPNController.stopOpenVPN(false, false);
                    }
                    return;
                }

                // The UI turns red before the stop is awaited, so the window shows disconnected at
                // once. The warning balloon appears only after stopOpenVPN has returned and stays
                // for 5000 ms.
                sb.Remove(mainButton);
                largeLogo.Source = new BitmapImage(new Uri(HelperFunctions.logoRed));
                if (settingsPage != null)
                {
                    Settings.AppWindow.settingsLogo.Source = new BitmapImage(new Uri(HelperFunctions.logoRed));
                }
                mainButton.Source = new BitmapImage(new Uri("/images/red_button.png", UriKind.Relative));
                connectionStatus = "disconnected";
                modeText.Text = "Connection Insecure";
                statusText.Text = "Activate Privatise";
                HelperFunctions.createOrChangeTrayIcon("pack://application:,,/images/PrivatiseRed.ico");
                AppWindow.Icon = new BitmapImage(new Uri("pack://application:,,/images/PrivatiseRed.ico"));
                Console.WriteLine(connectionStatus);


                await Task.Run(() => OpenVPNController.stopOpenVPN(false, false));
                HelperFunctions._notifyIcon.ShowBalloonTip(5000, "Warning: Your Connection is No Longer Encrypted", "By stopping Privatise, you are no longer protected against snooping and DNS hijacking.", System.Windows.Forms.ToolTipIcon.Info);
            }
            else
            {
                return;
            }
        }

        /// <summary>
        /// The sender must be a StackPanel that has a ContextMenu, or the cast throws. The menu
        /// opens either way, but it is disabled while a start or stop is in progress, so no entry
        /// can be picked until that finishes.
        /// </summary>
        private void changeLocationButton_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Console.WriteLine(OpenVPNController.startingOpenVPN);
            Console.WriteLine(OpenVPNController.stoppingOpenVPN);
            StackPanel parent = (StackPanel)sender;
            ContextMenu contextMenu = parent.ContextMenu;
            contextMenu.PlacementTarget = parent;
            contextMenu.IsEnabled = true;
            contextMenu.IsOpen = true;
            if (OpenVPNController.stoppingOpenVPN || OpenVPNController.startingOpenVPN)
            {
                contextMenu.IsEnabled = false;
            }
        }


        /// <summary>
        /// Handles every menu entry added in this file. It raises OpenVPNController.startingOpenVPN
        /// and shows the connecting state, then decides what to do from the clicked header. If the
        /// sender is not a MenuItem, reading Header throws a NullReferenceException.
        /// </summary>
        public async void item_Click(Object sender, RoutedEventArgs e)
        {
            OpenVPNController.startingOpenVPN = true;
            Console.WriteLine("clicked");

            Storyboard sb = (Storyboard)this.FindResource("AnimationStory");
            largeLogo.Source = new BitmapImage(new Uri(HelperFunctions.logoYellow));
            if (settingsPage != null)
            {
                Settings.AppWindow.settingsLogo.Source = new BitmapImage(new Uri(HelperFunctions.logoYellow));
            }
            sb.Begin(mainButton, true);
            connectionStatus = "connecting";
            statusText.Text = "Securing & Encrypting Connection";
            AppWindow.Icon = new BitmapImage(new Uri("pack://application:,,/images/PrivatiseYellow.ico"));
            HelperFunctions.createOrChangeTrayIcon("pack://application:,,/images/PrivatiseYellow.ico");
            Console.WriteLine(connectionStatus);


            MenuItem menuItem = sender as MenuItem;
            currentCountry = menuItem.Header.ToString();
            // "Auto" calls changeLocationFlag with defaultCountry true. Because "Auto" matches no
            // country, this sets the question-mark flag and leaves the Auto entry's icon
            // unchanged. The search then runs on a new thread, and the trusted-network flags are
            // not touched on this path.
            if (menuItem.Header.ToString() == "Auto")
            {
                AppWindow.changeLocationFlag(menuItem.Header.ToString(), true);
                var thread = new Thread(HelperFunctions.getFastestServer);
                thread.Start();
            }
            else
            {
                HelperFunctions.overrideTrusted = true;
                CheckNetwork.unTrustedConnect = false;
                AddressChange.dontRunHandler = true;
                // With the MSP list on, the header is treated as a company name, so clicking
                // "Default" passes "Default" on as the company. The header goes into a local
                // first, so the lambda uses this click's value. In the country branch the lambda
                // reads the static country field when the task runs.
                if (ServerList.MSPList)
                {
                    string company = menuItem.Header.ToString();
                    AppWindow.changeCompany(menuItem.Header.ToString());
                    await Task.Run(() => ServerList.getFastestServerInCountry(company));
                }
                else
                {
                    country = menuItem.Header.ToString();
                    AppWindow.changeLocationFlag(menuItem.Header.ToString(), false);
                    await Task.Run(() => ServerList.getFastestServerInCountry(country));
                }
            }
        }
        public void changeCompany(string companyName)
        {
        }
        /// <summary>
        /// Maps a country name to its flag image. With defaultCountry true, the "Auto" entry's icon
        /// also becomes that flag, so picking "France" sets both geoFlag and the Auto icon to
        /// fr.png. Any name not listed gets the question mark, and in default mode the Auto icon
        /// then keeps its previous image.
        /// </summary>
        public void changeLocationFlag(string countryName, bool defaultCountry = false)
        {
            if (defaultCountry)
            {
                switch (countryName)
                {
                    case "Israel":
                        geoFlag.Source = new BitmapImage(new Uri("/images/il.png", UriKind.Relative));
                        itemDefault.Icon = new Image { Source = new BitmapImage(new Uri("images/il.png", UriKind.Relative)) };
                        break;
                    case "United States":
                        geoFlag.Source = new BitmapImage(new Uri("/images/us.png", UriKind.Relative));
                        itemDefault.Icon = new Image { Source = new BitmapImage(new Uri("images/us.png", UriKind.Relative)) };
                        break;
                    case "Canada":
                        geoFlag.Source = new BitmapImage(new Uri("/images/ca.png", UriKind.Relative));
                        itemDefault.Icon = new Image { Source = new BitmapImage(new Uri("images/ca.png", UriKind.Relative)) };
                        break;
                    case "United Kingdom":
                        geoFlag.Source = new BitmapImage(new Uri("/images/gb.png", UriKind.Relative));
                        itemDefault.Icon = new Image { Source = new BitmapImage(new Uri("images/gb.png", UriKind.Relative)) };
                        break;
                    case "Netherlands":
                        geoFlag.Source = new BitmapImage(new Uri("/images/nl.png", UriKind.Relative));
                        itemDefault.Icon = new Image { Source = new BitmapImage(new Uri("images/nl.png", UriKind.Relative)) };
                        break;
                    case "India":
                        geoFlag.Source = new BitmapImage(new Uri("/images/in.png", UriKind.Relative));
                        itemDefault.Icon = new Image { Source = new BitmapImage(new Uri("images/in.png", UriKind.Relative)) };
                        break;
                    case "Romania":
                        geoFlag.Source = new BitmapImage(new Uri("/images/ro.png", UriKind.Relative));
                        itemDefault.Icon = new Image { Source = new BitmapImage(new Uri("images/ro.png", UriKind.Relative)) };
                        break;
                    case "France":
                        geoFlag.Source = new BitmapImage(new Uri("/images/fr.png", UriKind.Relative));
                        itemDefault.Icon = new Image { Source = new BitmapImage(new Uri("images/fr.png", UriKind.Relative)) };
                        break;
                    case "Germany":
                        geoFlag.Source = new BitmapImage(new Uri("/images/de.png", UriKind.Relative));
                        itemDefault.Icon = new Image { Source = new BitmapImage(new Uri("images/de.png", UriKind.Relative)) };
                        break;
                    case "Australia":
                        geoFlag.Source = new BitmapImage(new Uri("/images/au.png", UriKind.Relative));
                        itemDefault.Icon = new Image { Source = new BitmapImage(new Uri("images/au.png", UriKind.Relative)) };
                        break;
                    default:
                        geoFlag.Source = new BitmapImage(new Uri("/images/questionmark.png", UriKind.Relative));
                        break;
                }
            }
            else
            {
                switch (countryName)
                {
                    case "Israel":
                        geoFlag.Source = new BitmapImage(new Uri("/images/il.png", UriKind.Relative));
                        break;
                    case "United States":
                        geoFlag.Source = new BitmapImage(new Uri("/images/us.png", UriKind.Relative));
                        break;
                    case "Canada":
                        geoFlag.Source = new BitmapImage(new Uri("/images/ca.png", UriKind.Relative));
                        break;
                    case "United Kingdom":
                        geoFlag.Source = new BitmapImage(new Uri("/images/gb.png", UriKind.Relative));
                        break;
                    case "Romania":
                        geoFlag.Source = new BitmapImage(new Uri("/images/ro.png", UriKind.Relative));
                        break;
                    case "France":
                        geoFlag.Source = new BitmapImage(new Uri("/images/fr.png", UriKind.Relative));
                        break;
                    case "Germany":
                        geoFlag.Source = new BitmapImage(new Uri("/images/de.png", UriKind.Relative));
                        break;
                    case "Australia":
                        geoFlag.Source = new BitmapImage(new Uri("/images/au.png", UriKind.Relative));
                        break;
                    case "India":
                        geoFlag.Source = new BitmapImage(new Uri("/images/in.png", UriKind.Relative));
                        break;
                    case "Netherlands":
                        geoFlag.Source = new BitmapImage(new Uri("/images/nl.png", UriKind.Relative));
                        break;
                    default:
                        geoFlag.Source = new BitmapImage(new Uri("/images/questionmark.png", UriKind.Relative));
                        break;
                }
            }

        }
        /// <summary>
        /// Closing is cancelled and the window is only hidden, so it stays alive with its state.
        /// The position is saved to HelperFunctions first so a rebuilt window can read it in the
        /// constructor.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            HelperFunctions.topLocation = Top;
            HelperFunctions.leftLocation = Left;
            e.Cancel = true;
            Hide();


        }


        /// <summary>
        /// Opens Settings after saving the position and the current logo path and hiding this
        /// window. Assigning settingsPage is what turns on logo mirroring in the other methods.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            HelperFunctions.topLocation = Top;
            HelperFunctions.leftLocation = Left;
            HelperFunctions.largeLogoImage = largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            Hide();
            settingsPage = new Settings();
            settingsPage.Show();
        }
        /// <summary>
        /// Opens About after saving the position and logo path, then hiding this window.
        /// </summary>
        private void MenuItem_Click_1(object sender, RoutedEventArgs e)
        {
            HelperFunctions.topLocation = Top;
            HelperFunctions.leftLocation = Left;
            HelperFunctions.largeLogoImage = largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            Hide();
            aboutPage = new About();
            aboutPage.Show();

        }
        /// <summary>
        /// Opens Activation the same way, reading the logo through AppWindow rather than this
        /// instance.
        /// </summary>
        private void MenuItem_Click_2(object sender, RoutedEventArgs e)
        {
            HelperFunctions.topLocation = Top;
            HelperFunctions.leftLocation = Left;
            HelperFunctions.largeLogoImage = AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            Hide();
            Activation newWindow = new Activation();
            newWindow.Show();
        }

        /// <summary>
        /// Opens Support after saving the position and logo path, then hiding this window.
        /// </summary>
        private void MenuItem_Click_3(object sender, RoutedEventArgs e)
        {
            HelperFunctions.topLocation = Top;
            HelperFunctions.leftLocation = Left;
            HelperFunctions.largeLogoImage = AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            Hide();
            Support newWindow = new Support();
            newWindow.Show();
        }
        /// <summary>
        /// Opens TrustedNetworks with the same saved state. Unlike the other menu handlers, it
        /// shows the new window before hiding this one.
        /// </summary>
        private void MenuItem_Click_4(object sender, RoutedEventArgs e)
        {
            HelperFunctions.topLocation = Top;
            HelperFunctions.leftLocation = Left;
            HelperFunctions.largeLogoImage = AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            TrustedNetworks trustedNetworks = new TrustedNetworks();


            trustedNetworks.Show();
            Hide();
        }

        /// <summary>
        /// Opens the sender's context menu like changeLocationButton_MouseDown, but never disables
        /// it while a connection is starting or stopping.
        /// </summary>
        private void Image_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            StackPanel parent = (StackPanel)sender;
            ContextMenu contextMenu = parent.ContextMenu;
            contextMenu.PlacementTarget = parent;
            contextMenu.IsEnabled = true;
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// Swaps in the hover image for the red or green state. During connecting the image is left
        /// alone because the storyboard controls it.
        /// </summary>
        private void mainButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (connectionStatus == "disconnected")
            {
                mainButton.Source = new BitmapImage(new Uri("/images/red_button_hover.png", UriKind.Relative));
            }
            else if (connectionStatus == "connecting")
            {
                return;
            }
            else if (connectionStatus == "connected")
            {
                mainButton.Source = new BitmapImage(new Uri("/images/green_button_hover.png", UriKind.Relative));
            }

        }

        /// <summary>
        /// Restores the normal red or green image. During connecting the image is left alone
        /// because the storyboard controls it.
        /// </summary>
        private void mainButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (connectionStatus == "disconnected")
            {
                mainButton.Source = new BitmapImage(new Uri("/images/red_button.png", UriKind.Relative));
            }
            else if (connectionStatus == "connecting")
            {
                return;
            }
            else if (connectionStatus == "connected")
            {
                mainButton.Source = new BitmapImage(new Uri("/images/green_button.png", UriKind.Relative));
            }
        }

        /// <summary>
        /// Dismisses the update notice by hiding it and moving it off-screen with a -1000 margin.
        /// It brings the logo back and clears HelperFunctions.showUpdates.
        /// </summary>
        private void later_Click(object sender, RoutedEventArgs e)
        {
            updateNotification.Margin = new Thickness(-1000);
            updateNotification.Visibility = Visibility.Hidden;
            largeLogo.Visibility = Visibility.Visible;
            HelperFunctions.showUpdates = false;
            


        }

        /// <summary>
        /// Hides the install buttons and logo and starts the installer download on a background
        /// thread. The catch covers only setting up and starting the thread; errors inside
        /// DownloadInstaller happen on that thread and are not caught here.
        /// </summary>
        private void now_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                installButtons.Visibility = Visibility.Hidden;
                largeLogo.Visibility = Visibility.Hidden;
                installText.Text = "Privatise is updating...this can take awhile.";
                var downloadInstaller = new Thread(HelperFunctions.DownloadInstaller);
                downloadInstaller.IsBackground = true;
                downloadInstaller.Start();
            }
            catch (Exception ex)
            {
                PrivatiseLog.Write("Failed to send json call to download installer line 719 MainWindow.xaml.cs" + ex);
                
            }
        }
        /// <summary>
        /// Works like changeLocationButton_MouseDown but targets MSPCompanyList directly instead of
        /// the sender. The menu is disabled while a start or stop is in progress.
        /// </summary>
        private void MSPCompanyList_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Console.WriteLine(OpenVPNController.startingOpenVPN);
            Console.WriteLine(OpenVPNController.stoppingOpenVPN);
            ContextMenu contextMenu = MSPCompanyList.ContextMenu;
            contextMenu.PlacementTarget = MSPCompanyList;
            contextMenu.IsEnabled = true;
            contextMenu.IsOpen = true;
            if (OpenVPNController.stoppingOpenVPN || OpenVPNController.startingOpenVPN)
            {
                contextMenu.IsEnabled = false;
            }
        }
    }
}
