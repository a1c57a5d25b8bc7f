using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Threading;
using System.Diagnostics;
using System.Net;

namespace BelteVia
{
    /// <summary>
    /// Interaction logic for Updater.xaml
    /// </summary>
    public partial class Updater : Window
    {
        int intFile = 0;
        string[] files = null;
        WebClient myWebClient = new WebClient();
        public Updater()
        {
            InitializeComponent();
            pBar.Value = 0;
            DownloadFiles();
        }

        void Window_ContentRendered(object sender, EventArgs e)
        {
        }

        void worker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            for (int i = 0; i < 10000; i++)
            {
                (sender as System.ComponentModel.BackgroundWorker).ReportProgress(i);
                System.Threading.Thread.Sleep(20);
            }
        }

        void worker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            pBar.Value = e.ProgressPercentage;
        }

        private void DownloadFiles()
        {
            try
            {
                //Get Files
                HttpWebRequest myHttpWebRequest = (HttpWebRequest)HttpWebRequest.Create(HelperFunctions.PrivatiseURL + "/windows-update/files.php");
                string strResponse;
                //create a response object to get website response
                using (WebResponse myWebResponse = myHttpWebRequest.GetResponse())
                //Stream response data using system.io
                using (Stream myStreamResponse = myWebResponse.GetResponseStream())
                //Read all stream into reader
                using (StreamReader myStreamReader = new StreamReader(myStreamResponse))
                {
                    //Store all read into stream string
                    strResponse = myStreamReader.ReadToEnd().Trim();
                }

                //Split by new line
                files = strResponse.Split('\n');

                //Create update folder if it doesn't exist
                System.IO.Directory.CreateDirectory(MoveFiles.strDest + "\\update");

                //Finished Getting
                DownloadFile();
            }
            catch (Exception e)
            {
                PrivatiseLog.Write("Checking for Updates: Could not download a list of updates. " + e.Message);
                Close();
            }

        }

        private void DownloadFile()
        {
            try
            {
                //Set Variables
                //Set Current file to download, without the CR of a CRLF list
                string currentFile = files[intFile].Trim();
                //Set URL to previous file string
                string strURL = HelperFunctions.PrivatiseURL + "/windows-update/" + currentFile;
                //Convert URL to Uri for WebClient
                Uri myUri = new Uri(strURL);
                //Resolve local path and keep it inside the update folder
                string updateFolder = Path.GetFullPath(MoveFiles.strDest + "\\update\\");
                string targetPath = Path.GetFullPath(updateFolder + currentFile);
                if (!targetPath.StartsWith(updateFolder, StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("Checking for Updates: Skipping file outside the update folder \"{0}\".", currentFile);
                    myWebClient_DownloadFileCompleted(this, new AsyncCompletedEventArgs(null, false, null));
                    return;
                }


                //Download Update
                Console.WriteLine("Downloading File \"{0}\" from \"{1}\" .....", currentFile, strURL);

                //Download File using webclient
                myWebClient.Dispose();
                myWebClient = new WebClient();
                myWebClient.DownloadProgressChanged += new System.Net.DownloadProgressChangedEventHandler(client_DownloadProgressChanged);
                //Define Method to Run when complete
                myWebClient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(myWebClient_DownloadFileCompleted);
                //Do download (run async so event handlers work)
                myWebClient.DownloadFileAsync(myUri, targetPath);
            }
            catch (Exception e)
            {
                PrivatiseLog.Write("Checking for Updates: Could not download file. " + e.Message);
                Close();
            }
        }

        private void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            //Update Progress
            //Set File and total length in bytes
            double bytesIn = e.BytesReceived;
            double totalBytes = e.TotalBytesToReceive;
            //Update Percentage
            double percentage = bytesIn / totalBytes * 100;
            pBar.Value = Math.Truncate(percentage);
        }

        private void myWebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            //A failed or cancelled download ends the update; the helper is not started
            if (e.Error != null || e.Cancelled)
            {
                PrivatiseLog.Write("Checking for Updates: Could not download file. " + e.Error?.Message);
                Close();
                return;
            }
            //Check if more files to download
            if (files.Count() > intFile + 1)
            {
                //Advance the list (download other files)
                intFile += 1;
                DownloadFile();

            }
            else
            {
                //Start new Updater and Load Artefact
                try
                {
                    pBar.Value = 100;

                    //Wait for 1.5 seconds while files finish downloading
                    Thread.Sleep(1500);

                    PrivatiseLog.Write("Starting Privatise Helper " + MoveFiles.strDest + @"\PrivatiseHelper.exe");
                    Process pUpdater = new Process();
                    string updatePath = MoveFiles.strDest + @"\update\";
                    string strArguments = "update \"" + updatePath + "\" \"" + MoveFiles.strDest + "\"";
                    pUpdater.StartInfo.WorkingDirectory = MoveFiles.strDest;
                    pUpdater.StartInfo.Arguments = strArguments;
                    pUpdater.StartInfo.FileName = MoveFiles.strDest + @"\PrivatiseHelper.exe";
                    pUpdater.Start();
                    PrivatiseLog.Write("PrivatiseHelper started with arguments: " + strArguments);
                }
                catch (Exception e1)
                {
                    PrivatiseLog.Write("Checking for Updates: Could not download file. " + e1.Message);
                    Close();
                    return;
                }

                //Update Settings so that modal doesnt pop up again
                Properties.Settings.Default.Version = UpdateCheck.newVersionNumber;
                Properties.Settings.Default.Save();
                Close();
            }
        }
    }
}
