/*
 * Lets the user ask the server to send an install link for the current username, and links to the
 * other windows. The constructor restores the shared position, stores itself in
 * Activation.AppWindow, starts an icon-sync thread, colors the send button and hides the status
 * text. Clicking send disables the button, shows the status, makes one GET request, then
 * re-enables the button and writes the outcome into that same status text. Menu and back handlers
 * save Top and Left into HelperFunctions, hide this window and show the next.
 */
using Newtonsoft.Json;
using System;
using System.Management;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Net.NetworkInformation;
using System.Net.Http;
using Microsoft.Win32;
using System.Threading;

namespace BelteVia
{
    /// <summary>
    /// Interaction logic for Activation.xaml
    /// </summary>
    public partial class Activation : Window
    {

        /// <summary>
        /// Newest Activation built; setIcon reads it on each pass.
        /// </summary>
        public static Activation AppWindow;



        public Activation()
        {
            // Define Converter for colors
            BrushConverter converter = new BrushConverter();
            // Remember the window position
            this.Top = HelperFunctions.topLocation;
            this.Left = HelperFunctions.leftLocation;
            InitializeComponent();

            // Code to support line above
            Activation.AppWindow = this;

            // Setting Icon
            this.Icon = MainWindow.AppWindow.Icon;
            // Each Activation built starts its own icon thread with no check for one already
            // running; every such thread updates whichever window AppWindow points to at that
            // moment.
            Thread WindowIconThread = new Thread(setIcon);
            WindowIconThread.IsBackground = true;
            WindowIconThread.Start();

            // ConvertFrom parses the hex color and returns object, hence the cast to Brush.
            sendActivationLink.Background = (Brush)converter.ConvertFrom("#fbb03b");


            // Kept hidden until a send is in progress.
            loading.Visibility = Visibility.Collapsed;

        }



        // Ask the server to send the install link
        private async void sendActivationLink_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {   

            // Disable "send link" button and show loading
            sendActivationLink.IsEnabled = false;
            loading.Visibility = Visibility.Visible;

            // Build URL
            string url = HelperFunctions.PrivatiseURL + "/api/send-link/?un=" + Uri.EscapeDataString(HelperFunctions.username ?? string.Empty) + "&key=YOUR_API_KEY";

            try
            {


                // The client is disposed once this single request ends.
                using (var httpClient = new HttpClient())
                {

                    // The response body is discarded; only success or an exception matters, and a
                    // non-success status raises HttpRequestException into the catch.
                    await httpClient.GetStringAsync(url);

                }


                // Both paths re-enable the button and change the text, so a failed send can be
                // tried again.
                sendActivationLink.IsEnabled = true;

                // The status text stays visible and now holds the result message.
                loading.Text = "Install Link Sent.";
            }
            catch (Exception ex)
            {
                // ex is never null in a catch block, so the full exception text is always logged.
                PrivatiseLog.Write("Something went wrong when getting license info: " + ex?.ToString());
                sendActivationLink.IsEnabled = true;
                loading.Text = "Install Link could not be sent. Please try again.";
            }


        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Remember the Window Position
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;

            // Copy large logo from main before moving to about
            HelperFunctions.largeLogoImage = MainWindow.AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            // When control is set, settings stay closed and this window remains showing.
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

        private void MenuItem_Click_1(object sender, RoutedEventArgs e)
        {
            // Remember the Window Position
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;

            // Copy large logo from main before moving to about
            HelperFunctions.largeLogoImage = MainWindow.AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            this.Hide();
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
            // Opening Activation from itself builds a new instance, which replaces AppWindow and
            // starts another icon thread.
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

        private void MenuItem_Click_4(object sender, RoutedEventArgs e)
        {
            // Remember the Window Position
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;

            // Copy large logo from main before moving to about
            HelperFunctions.largeLogoImage = MainWindow.AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            // The new window is shown before this one hides.
            TrustedNetworks TN_Dialog = new TrustedNetworks();
            TN_Dialog.Show();
            this.Hide();
        }

        /// <summary>
        /// Opens mainMenu's context menu on a mouse press, anchored to mainMenu.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var contextMenu = this.mainMenu.ContextMenu;
            contextMenu.PlacementTarget = this.mainMenu;

            contextMenu.IsEnabled = true;
            contextMenu.IsOpen = true;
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
        /// Copies the main window's icon onto the current Activation every two seconds until there
        /// is no Application.
        /// </summary>
        private static void setIcon()
        {
            bool isRunning = true;

            // Any exception inside the loop is logged and ends that thread for good.
            try { 
                while (isRunning)
                {
                    if (Application.Current == null) { isRunning = false; return; }

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Activation.AppWindow.Icon = MainWindow.AppWindow.Icon;
                    });

                    Thread.Sleep(2000);

                }
            }
            catch (Exception ex)
            {
                PrivatiseLog.Write("Issue checking icon in Activation.xaml.cs: " + ex?.ToString());
            }
        }



    }
}
