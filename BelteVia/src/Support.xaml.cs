/*
 * Builds the support window, which lets the user send a question, and optionally a log, to the
 * service's add-ticket endpoint. The constructor first tidies the logs folder under
 * MoveFiles.strDest: it deletes old copies, trims Privatise.log, then copies the live logs in. It
 * also starts a shared background loop that keeps this window's icon in step with the main window.
 * Menu and button handlers save the window position in HelperFunctions before hiding, so the next
 * window opens in the same place. Sending merges the logs folder into one file, posts JSON, and
 * switches the view according to the reply text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Net.Http;
using System.Net.Security;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace BelteVia
{
    /// <summary>
    /// Interaction logic for Support.xaml
    /// </summary>
    public partial class Support : Window
    {
        /// <summary>
        /// The most recently constructed Support window; setIcon always writes to this reference,
        /// not to a particular instance.
        /// </summary>
        public static Support AppWindow;
        private static Thread iconThread;
        /// <summary>
        /// Holds the payload of the last send and is replaced on every click, with a logfile entry
        /// only when sendLog is checked.
        /// </summary>
        public static Dictionary<string, string> values;

        public Support()
        {
            //Copy and Delete Log Files
            var brushConverter = new System.Windows.Media.BrushConverter();
            // Any exception in these file steps skips the rest of them, is logged, and the window
            // is still built below.
            try
            {
                Directory.CreateDirectory(MoveFiles.strDest + "\\logs");
                //Clean Up
                //Check and delete client.log if not locked
                using (FileStream fs = new FileStream(MoveFiles.strDest + "\\logs\\client.log", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    // OpenOrCreate makes the file exist even if it was absent, so the delete below
                    // always has a target.
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        //Dispose of reader
                        sr.Dispose();
                        // Disposing the reader also closes fs, which releases this handle; only
                        // then can File.Delete remove a file opened without FileShare.Delete.
                        File.Delete(MoveFiles.strDest + "\\logs\\client.log");
                    }
                }

                //Check and delete Privatise.log if not locked
                using (FileStream fs = new FileStream(MoveFiles.strDest + "\\logs\\Privatise.log", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        //Dispose of reader
                        sr.Dispose();
                        File.Delete(MoveFiles.strDest + "\\logs\\Privatise.log");
                    }
                }
                //Check and delete FullPrivatiseLog if not locked
                using (FileStream fs = new FileStream(MoveFiles.strDest + "\\logs\\FullPrivatiseLog.log", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        //Dispose of reader
                        sr.Dispose();
                        File.Delete(MoveFiles.strDest + "\\logs\\FullPrivatiseLog.log");
                    }
                }

                // Integer division gives whole blocks of 100000 bytes; for example, 250000 bytes
                // gives 2 and 99999 bytes gives 0, so the test below passes only from 100000 bytes
                // up.
                long length = File.Exists(MoveFiles.strDest + "\\Privatise.log") ? new System.IO.FileInfo(MoveFiles.strDest + "\\Privatise.log").Length / 100000 : 0;
                if (length > 0.1)
                {
                    //Check for locked file and cut the filesize down to 100000 bytes
                    using (FileStream fs = new FileStream(MoveFiles.strDest + "\\Privatise.log", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        using (StreamReader sr = new StreamReader(fs))
                        {
                            // SetLength keeps the first 100000 bytes and drops the rest of the
                            // file.
                            fs.SetLength(100000);
                            //Dispose of reader
                            sr.Dispose();
                        }
                    }
                }
                //Check and move Privatise.log if not locked
                if (File.Exists(MoveFiles.strDest + "\\Privatise.log"))
                {
                    // FileShare.ReadWrite lets the copy proceed while another writer still holds
                    // the log open.
                    using (FileStream source = new FileStream(MoveFiles.strDest + "\\Privatise.log", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // FileMode.Create overwrites any earlier copy in the logs folder.
                        using (FileStream dest = new FileStream(MoveFiles.strDest + "\\logs\\Privatise.log", FileMode.Create))
                        {
                            byte[] bytes = new byte[65536];
                            int count;
                            // Copies in 64 KB chunks until Read returns 0 at end of file; only
                            // count bytes are written, so the last partial chunk is not padded.
                            while ((count = source.Read(bytes, 0, bytes.Length)) > 0)
                            {
                                dest.Write(bytes, 0, count);
                            }
                        }
                    }
                }


                //Check and move client-append.log if not locked
                if (File.Exists(MoveFiles.strDest + "\\client-append.log"))
                {
                    using (FileStream source = new FileStream(MoveFiles.strDest + "\\client-append.log", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // The append log is stored under the name client.log in the logs folder.
                        using (FileStream dest = new FileStream(MoveFiles.strDest + "\\logs\\client.log", FileMode.Create))
                        {
                            byte[] bytes = new byte[65536];
                            int count;
                            while ((count = source.Read(bytes, 0, bytes.Length)) > 0)
                            {
                                dest.Write(bytes, 0, count);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                PrivatiseLog.Write("Can't move logs to log directory: " + ex);
            }



            // Runs after the file work, so controls are only touched once they exist.
            InitializeComponent();

            sendSupportTicket.Background = (Brush)brushConverter.ConvertFrom("#fbb03b");
            // Reuses the position saved by whichever window was shown before this one.
            this.Left = HelperFunctions.leftLocation;
            this.Top = HelperFunctions.topLocation;
            // This exact string is also checked by removeText and restored by addText; all three
            // must match.
            supportTextBox.Text = "Enter your question here...";
            messageSuccess.Visibility = Visibility.Hidden;
            this.Icon = MainWindow.AppWindow.Icon;
            // Set before the icon thread starts, because setIcon reads AppWindow on every pass.
            AppWindow = this;
            // One loop serves every Support window, since it updates AppWindow.
            if (iconThread == null || !iconThread.IsAlive)
            {
                // IsBackground lets the process exit even though the loop never ends on its own.
                iconThread = new Thread(setIcon)
                {
                    IsBackground = true
                };
                iconThread.Start();
            }
            supportTextBox.GotFocus += new RoutedEventHandler(removeText);
            supportTextBox.LostFocus += new RoutedEventHandler(addText);


        }

        public void removeText(object sender, EventArgs e)
        {
            // Clears only the placeholder, so text the user typed stays when focus returns.
            if (supportTextBox.Text == "Enter your question here...")
                supportTextBox.Text = "";

        }

        public void addText(object sender, EventArgs e)
        {
            // Blank or whitespace-only input is replaced with the placeholder; an untouched box
            // therefore still holds the placeholder text when sent.
            if (String.IsNullOrWhiteSpace(supportTextBox.Text))
                supportTextBox.Text = "Enter your question here...";

        }

        private void windowsStartText_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            //Save location for next window
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;
            HelperFunctions.largeLogoImage = MainWindow.AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            // When control is set, Settings is not opened and this window stays visible.
            if (HelperFunctions.control)
            {
                MessageBox.Show("Your Administrator has disabled modifying Privatise settings in order to ensure your security against snooping or DNS hijacking. Please contact your Administrator for more information.", "", System.Windows.MessageBoxButton.OK);
            }
            else
            {
                // The window is hidden rather than closed, so the instance survives for later
                // reuse.
                this.Hide();
                var settingsWindow = new Settings();
                settingsWindow.Show();
            }
        }
        private void MenuItem_Click_1(object sender, RoutedEventArgs e)
        {
            //Save location for next window
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;
            HelperFunctions.largeLogoImage = MainWindow.AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);

            this.Hide();
            var aboutWindow = new About();
            aboutWindow.Show();
        }

        private void MenuItem_Click_3(object sender, RoutedEventArgs e)
        {
            //Save location for next window
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;
            HelperFunctions.largeLogoImage = MainWindow.AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            this.Hide();
            // A new Support window runs the log cleanup again and takes over AppWindow.
            var supportWindow = new Support();
            supportWindow.Show();
        }

        private void MenuItem_Click_2(object sender, RoutedEventArgs e)
        {
            //Save location for next window
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;
            HelperFunctions.largeLogoImage = MainWindow.AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            this.Hide();
            var activationWindow = new Activation();
            activationWindow.Show();
        }

        private void MenuItem_Click_4(object sender, RoutedEventArgs e)
        {
            //Save location for next window
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;
            HelperFunctions.largeLogoImage = MainWindow.AppWindow.largeLogo.Source.ToString();
            Console.WriteLine(HelperFunctions.largeLogoImage);
            // This window is hidden only after the new one has been shown.
            var trustedNetworksWindow = new TrustedNetworks();
            trustedNetworksWindow.Show();
            this.Hide();
        }


        private async void sendSupportTicket_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Console.WriteLine("clicked");
            try
            {
                //Combine to Log file
                MoveFiles.MultipleFilesToSingleFile($"{MoveFiles.strDest }\\logs", $"{MoveFiles.strDest }\\logs\\FullPrivatiseLog.log");

                messageSuccess.Visibility = Visibility.Hidden;
                // The button stays disabled until a failure re-enables it, which prevents
                // duplicate sends while a request is in flight.
                sendSupportTicket.IsEnabled = false;
                loading.Visibility = Visibility.Visible;
                string strSubject = "Privatise Windows Support Ticket";
                string strMessage = supportTextBox.Text;
                string strLog = string.Empty;
                if (String.IsNullOrEmpty(strSubject))
                {
                    strSubject = "Privatise Windows Support Ticket";
                }
                if (String.IsNullOrEmpty(strMessage))
                {
                    strMessage = "Privatise Windows Support Ticket";
                }
                // Each single quote is doubled before serialization, so the server receives ' as
                // ''.
                strSubject = strSubject.Replace("'", "''");
                strMessage = strMessage.Replace("'", "''");
                HttpClient client = new HttpClient();
                if (sendLog.IsChecked == true)
                {
                    // The whole log is read as text and Base64-encoded from its UTF-8 bytes; for
                    // example, "ab" becomes "YWI=".
                    strLog = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(System.IO.File.ReadAllText(PrivatiseLog.supportLogpath)));
                    values = new Dictionary<string, string>
                    {   { "key", "YOUR_API_KEY" },
                        { "username", HelperFunctions.username },
                        { "subject", strSubject },
                        { "message", strMessage },
                        { "logfile", strLog },

                };
                }
                else
                {
                    values = new Dictionary<string, string>
                    {   { "key", "YOUR_API_KEY" },
                        { "username", HelperFunctions.username },
                        { "subject", strSubject },
                        { "message", strMessage },
                };
                }
                var stringPayload = Newtonsoft.Json.JsonConvert.SerializeObject(values);
                var content = new StringContent(stringPayload, Encoding.UTF8, "application/json");
                // await returns to the UI thread, so the controls below can be updated directly.
                var response = await client.PostAsync(HelperFunctions.PrivatiseURL + "/api/add-ticket", content);
                var responseString = await response.Content.ReadAsStringAsync();


                // Success is judged only by the reply body containing "success"; the HTTP status
                // is not consulted.
                if (responseString.Contains("success"))
                {
                    // This text is set and then hidden; messageSuccess is what the user sees, and
                    // the input controls are hidden so the ticket cannot be sent again.
                    loading.Text = "Your message has been sent successfully.";
                    loading.Visibility = Visibility.Hidden;
                    messageSuccess.Visibility = Visibility.Visible;
                    supportTextBox.Visibility = Visibility.Hidden;
                    sendSupportTicket.Visibility = Visibility.Hidden;
                    sendLogStack.Visibility = Visibility.Hidden;

                }
                else
                {
                    // The loading element stays visible and now shows the error instead of
                    // progress.
                    loading.Text = "There was an error contacting support. Please ensure you are connected to the Internet and try again.";
                    sendSupportTicket.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while creating support ticket.");
                Console.WriteLine(ex.Source + ": " + ex.Message);
                sendSupportTicket.IsEnabled = true;
                loading.Text = "There was an error creating the support ticket. Please try again later.";
                loading.Visibility = Visibility.Visible;
            }
        }
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            //Save location for next window
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;

            // Closing is cancelled and the window only hides, so the object that AppWindow and the
            // icon loop refer to stays alive.
            e.Cancel = true;
            this.Hide();
        }

        private void cancelSupportTicket_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            //Save location for next window
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;
            // Returns to the main window, which is hidden rather than recreated.
            MainWindow.AppWindow.Show();
            this.Hide();
        }

        private void backButton_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            //Save location for next window
            HelperFunctions.topLocation = this.Top;
            HelperFunctions.leftLocation = this.Left;
            MainWindow.AppWindow.Show();
            this.Hide();
        }

        private void Image_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ContextMenu contextMenu = mainMenu.ContextMenu;

            // Anchors the menu to the image, so a plain left click opens it there.
            contextMenu.PlacementTarget = mainMenu;

            contextMenu.IsEnabled = true;
            contextMenu.IsOpen = true;
        }

        private static void setIcon()
        {
            while (true)
            {
                // The loop ends once the WPF application is gone, since Dispatcher is no longer
                // available.
                if (System.Windows.Application.Current == null)
                {
                    return;
                }
                // Window properties belong to the UI thread, so the icon copy is marshalled
                // through the dispatcher; Invoke blocks this thread until it runs.
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    AppWindow.Icon = MainWindow.AppWindow.Icon;
                }));
                // With a 2-second wait, an icon change on the main window appears here within
                // about two seconds.
                Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// sendLog.IsChecked is read directly at send time, so this handler and the next do
        /// nothing.
        /// </summary>
        private void sendLog_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void sendLog_Unchecked(object sender, RoutedEventArgs e)
        {

        }
    }
}
