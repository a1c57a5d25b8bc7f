/*
 * Fetches the latest version string from the update server and compares it, part by part, with the
 * version stored in application settings to decide whether an update is available. The split parts
 * and the raw remote string are kept in shared static fields, so other code sees them only after
 * CheckForUpdates has run. Any failure yields false.
 */
using System;
using System.Net;
using System.IO;

namespace BelteVia
{
    class UpdateCheck
    {
        public static int[] intOnlineVersion = new int[4];
        public static int[] intCurrentVersion = new int[4];

        static public string[] strOnlineVersion;
        static public string[] strCurrentVersion;
        public static string newVersionNumber;

        public static Boolean CheckForUpdates()
        {
            try
            {   
                // Create the request
                ServicePointManager.Expect100Continue = true;
                // The protocol choice applies to the whole process, not just this request, and
                // must be set before the HTTPS call is made.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var sName = "https://update-server.example";

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sName + "/windows-update/manual-update.php");

                // Get the response
                string remoteVersion;
                using (WebResponse response = request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader sr = new StreamReader(stream))
                {
                    // Get the remote file's contents
                    remoteVersion = sr.ReadToEnd().Trim();
                }

                // Get current version
                string currentVersion = Properties.Settings.Default.Version;

                // Format versions into arrays to stop inaccurate version checking e.g. 10 < 1.0.0.0
                strOnlineVersion = remoteVersion.Split('.');
                // Both strings need at least three dot-separated parts: indexing [2] below throws
                // otherwise, and the catch then returns false before newVersionNumber is updated.
                strCurrentVersion = currentVersion.Split('.');
                Console.WriteLine("strcurrentversion: " + strCurrentVersion[2]);
                Console.WriteLine("strOnlineVersion: " + strOnlineVersion[2]);
                // Set the pending version number for use elsewhere in the program

                newVersionNumber = remoteVersion;

                // Convert all string values into int values for comparison
                int.TryParse(strOnlineVersion[0], out intOnlineVersion[0]);
                Console.WriteLine("int0: " + intOnlineVersion[0].ToString());
                int.TryParse(strOnlineVersion[1], out intOnlineVersion[1]);
                Console.WriteLine("int1: " + intOnlineVersion[1].ToString());
                int.TryParse(strOnlineVersion[2], out intOnlineVersion[2]);
                Console.WriteLine("int2: " + intOnlineVersion[2].ToString());

                int.TryParse(strCurrentVersion[0], out intCurrentVersion[0]);
                int.TryParse(strCurrentVersion[1], out intCurrentVersion[1]);
                int.TryParse(strCurrentVersion[2], out intCurrentVersion[2]);


                // Compare version numbers logic
                if (intOnlineVersion[0] > intCurrentVersion[0] ||
                    intOnlineVersion[0] == intCurrentVersion[0] && intOnlineVersion[1] > intCurrentVersion[1] ||
                    intOnlineVersion[0] == intCurrentVersion[0] && intOnlineVersion[1] == intCurrentVersion[1] && intOnlineVersion[2] > intCurrentVersion[2])
                {
                    Console.WriteLine("updates exist");
                    return true;
                }

                Console.WriteLine("no updates");
                return false;
            }
            catch (Exception e)
            {
                Console.WriteLine("Something went wrong " + e);                
                return false;
            }
        }
    }
}
