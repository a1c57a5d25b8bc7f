/*
 * Appends timestamped lines to a log file in the application directory and echoes each one to the
 * console, and can empty that file; both operations discard any exception so logging never
 * interrupts the caller.
 */
using System;
using System.IO;

namespace BelteVia
{
    class PrivatiseLog
    {
        public static string logpath = HelperFunctions.PrivatiseAppDirectory + "\\Privatise.log";
        public static string clientLogpath = HelperFunctions.PrivatiseAppDirectory + "\\client.log";
        public static string supportLogpath = HelperFunctions.PrivatiseAppDirectory + "\\logs\\FullPrivatiseLog.log";

        public static void Write(string entry)
        {
            // Prefixes the local time in the current culture's default format, giving lines like
            // "[<date time>]: message".
            entry = "[" + DateTime.Now.ToString() + "]: " + entry;
            try
            {
                // AppendAllLines creates the file when it is absent, so the entry is written
                // either way; the console echo only runs if the file write succeeded.
                if (File.Exists(logpath))
                {

                    File.AppendAllLines(logpath, new string[] { entry });
                }
                else
                {
                    File.AppendAllLines(logpath, new string[] { entry });
                }
                Console.WriteLine(entry);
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
                {
                    File.WriteAllText(logpath, string.Empty);
                }
                else
                {
                    File.WriteAllText(logpath, string.Empty);
                }
            }
            catch
            {

            }
            
           
        }
    }
}
