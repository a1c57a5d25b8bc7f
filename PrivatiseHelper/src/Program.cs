/*
 * Updates an installed application: it kills the application's running processes, copies each file
 * from the update folder into both the local app data folder and the Program Files folder, then
 * starts the Program Files executable. The two stages sit in separate try blocks, so a failure
 * while killing still lets copying run, while a failure while copying skips the restart. Each
 * stage logs its progress through PrivatiseLog.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Security.Principal;
using System.Security.AccessControl;

namespace PrivatiseHelper
{
    static class Program
    {
        public static string strLogFile = string.Empty;
        [STAThread]
        static void Main(string[] args)
        {
            
            // ProgramW6432 names the 64-bit Program Files folder even when this process runs as
            // 32-bit.
            string programfiles = Environment.ExpandEnvironmentVariables("%ProgramW6432%");
            string strUpdatePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Privatise\\update";
            string strAppPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Privatise";
            string strhostAppPath = programfiles + "\\Privatise";

            strLogFile = strUpdatePath + @"\..\PrivatiseUpdate.log";

            try
            {
                PrivatiseLog.Write("UPDATE 505: Terminating Host Application");
                foreach(Process process in Process.GetProcesses())
                {
                    // ProcessName omits the .exe extension, and the comparison is exact and
                    // case-sensitive.
                    if(process.ProcessName == "Privatise.exe" || process.ProcessName == "Privatise" || process.ProcessName == "Privatise Business VPN")
                    {
                        process.Kill();
                        // Waiting for exit lets the process release its files before they are
                        // overwritten below.
                        process.WaitForExit();
                        System.Windows.Forms.Application.DoEvents();
                        PrivatiseLog.Write("UPDATE 505: Application Terminated");
                    }
                }
                
            }
            catch (Exception ex)
            {
                PrivatiseLog.Write("UPDATE 505: " + ex.Source + " - " + ex.Message);
            }
            
                try
                {
                PrivatiseLog.Write("UPDATE 606: Copying Files");
                // GetFiles lists only top-level files; a missing update folder throws here and
                // jumps to the catch, so nothing is copied or started.
                foreach (string file in Directory.GetFiles(strUpdatePath))
                    {
                    File.Copy(file, strAppPath + "\\" + Path.GetFileName(file), true);
                    }
                foreach (string file in Directory.GetFiles(strUpdatePath))
                {

                    // An existing copy is deleted before copying, although Copy with true also
                    // overwrites.
                    if (File.Exists(strhostAppPath + "\\" + Path.GetFileName(file)))
                    {
                        File.Delete(strhostAppPath + "\\" + Path.GetFileName(file));
                    }
                    File.Copy(file, strhostAppPath + "\\" + Path.GetFileName(file),true);
                    }
                PrivatiseLog.Write("UPDATE 606: Starting Host Application");
                Process process = new Process();
                process.StartInfo.FileName = strhostAppPath + "\\Privatise.exe";
                process.Start();
                PrivatiseLog.Write("UPDATE 606: Host Application Started");
                System.Windows.Forms.Application.DoEvents();
                System.Windows.Forms.Application.Exit();
                }
                catch (Exception ex)
                {
                    PrivatiseLog.Write("UPDATE 606: " + ex.Source + " - " + ex.Message);
                }
            
        }
    }
}
