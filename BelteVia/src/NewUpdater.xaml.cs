/*
 * Downloads a set of update files into the update folder and then sends a command to a Windows
 * service. The constructor forces TLS 1.2 and calls DownloadFiles, which reads a newline-separated
 * file list from the server and starts DownloadFile on the first entry. Each finished download
 * raises myWebClient_DownloadFileCompleted, which advances intFile and starts the next, so the
 * files are fetched strictly one after another. After the last one, it sends custom command 136 to
 * OpenVPNController.ip6Controller.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Linq;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Timers;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelteVia
{
    /// <summary>
    /// Interaction logic for NewUpdater.xaml
    /// </summary>
    public partial class NewUpdater : Window
    {
        /// <summary>
        /// Index into files of the download in progress; only the completion handler advances it.
        /// </summary>
        int intFile = 0;
        string[] files = null;

        WebClient myWebClient = new WebClient();

        public NewUpdater()
        {
            InitializeComponent();
            // ServicePointManager settings apply to the whole process, so this also affects later
            // HttpWebRequest and WebClient calls elsewhere in the app.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            DownloadFiles();
        }
        private void DownloadFiles()
        {
            try
            {
                HttpWebRequest myWebRequest = (HttpWebRequest)WebRequest.Create("https://downloads.vpnportal.example/windows-update/files.php");
                string strFiles;
                using (WebResponse myWebResponse = myWebRequest.GetResponse())
                using (Stream stream = myWebResponse.GetResponseStream())
                using (StreamReader _textReader = new StreamReader(stream))
                {
                    strFiles = _textReader.ReadToEnd().Trim();
                }
                
                // Trim here removes only the outer whitespace; a trailing carriage return on each
                // entry is stripped later by the per-entry Trim in DownloadFile.
                files = strFiles.Split('\n');
                System.IO.Directory.CreateDirectory(HelperFunctions.PrivatiseAppDirectory + "\\update"); 
                DownloadFile();
            }

            catch (Exception ex)
            {
                PrivatiseLog.Write("Checking for Updates: Could not download a list of updates. " + ex.Message);
                Close();
            }
        }
        private void DownloadFile()
        {
            try
            {
                // Each name in the list is fetched in turn and kept in the update folder.
                string currentFile = Path.GetFileName(files[intFile].Trim());
                // Path.GetFileName drops any folder part, so an entry such as sub/a.dll is fetched
                // by its bare name and saved as a.dll directly in the update folder.
                string strUrl = "https://downloads.vpnportal.example/windows-update/" + currentFile;

                Uri myUri = new Uri(strUrl);
                Console.WriteLine("Downloading File \"{0}\" from \"{1}\" .....", currentFile, strUrl);

                // A fresh WebClient for each file keeps the two handlers from being attached more
                // than once to the same client.
                myWebClient.Dispose();
                myWebClient = new WebClient();
                
                myWebClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(myWebClient_DownloadProgressChanged);
                myWebClient.DownloadFileCompleted += new AsyncCompletedEventHandler(myWebClient_DownloadFileCompleted);
                myWebClient.DownloadFileAsync(myUri, HelperFunctions.PrivatiseAppDirectory + "\\update\\" + currentFile);
            }
            catch(Exception ex)
            {
                Console.WriteLine("Checking for Updates: Could not download file. " + ex.Message);
            }
        }

        void myWebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // A failed or cancelled download ends the update before anything is installed.
            if (e.Error != null || e.Cancelled)
            {
                PrivatiseLog.Write("Checking for Updates: Could not download file. " + e.Error?.Message);
                Close();
                return;
            }
            // With three entries: after index 0 finishes, 3 > 1 starts index 1; after index 2
            // finishes, 3 > 3 is false, so the service command is sent.
            if (files.Count() > intFile + 1)
            {
                intFile++;
                DownloadFile();
            }
            else
            {
                try
                {
                    OpenVPNController.ip6Controller.ExecuteCommand(136);
                    
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Checking for Updates: Could not download file. " + ex.Message);
                }
            }
        }

        void myWebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // The bar shows the current file's percentage, so it starts again from 0 for each
            // file.
            pbStatus.Value = e.ProgressPercentage;
        }
    }
}
