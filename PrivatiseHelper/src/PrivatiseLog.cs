/*
 * Appends timestamped lines to Privatise.log under the user's local application data folder, and
 * can empty that file; every I/O error is swallowed, so logging never throws to callers.
 */
using System;
using System.IO;

namespace PrivatiseHelper
{
    class PrivatiseLog
    {
        public static string PrivatiseAppDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Privatise";
        public static string logpath = PrivatiseAppDirectory + "\\Privatise.log";

        public static void Write(string entry)
        {
            // The timestamp uses the current culture's format, so its layout varies by machine.
            entry = "[" + DateTime.Now.ToString() + "]: " + entry;

            try
            {
                // AppendAllLines creates the file when it is absent but not the Privatise folder;
                // if that folder is missing, the call throws and the entry is dropped.
                if (File.Exists(logpath))
                    File.AppendAllLines(logpath, new[] { entry });
                else
                { File.AppendAllLines(logpath, new[] { entry }); }
            }
            catch
            {
            }
        }

        public static void Clear()
        {
            try
            {
                if (File.Exists(logpath))
                    File.WriteAllText(logpath, string.Empty);
                else
                    File.WriteAllText(logpath, string.Empty);
            }
            catch
            {
            }
        }
    }
}
