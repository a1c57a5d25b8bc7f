/*
 * Copies a fixed set of program files (batch scripts, the OpenVPN executable and its libraries, UI
 * toolkit assemblies, a client config) from an install folder under Program Files into a folder
 * under ProgramData, and offers two general file helpers. MoveFilesToAppDataAsync copies most
 * files only when they are absent at the destination. It always replaces client.ovpn, and it
 * overwrites stopIP6.bat and Newtonsoft.Json.xml when their MD5 hashes differ. Failures are
 * written with PrivatiseLog.Write and not rethrown. MultipleFilesToSingleFile appends one
 * directory's files into a single file, and Copy streams one file over another in 1 MiB chunks.
 */
using System;
using System.IO;
using System.Management;

namespace BelteVia
{
    class MoveFiles
    {

        /// <summary>
        /// Every path is built by appending a name that starts with a backslash, so this value must
        /// not end in one.
        /// </summary>
        public static string strSource = "C:\\Program Files\\Privatise";
        /// <summary>
        /// Nothing here creates this folder, so if it is missing each File.Copy throws and the
        /// error is only logged.
        /// </summary>
        public static string strDest = "C:\\ProgramData\\Privatise";

        public static string certsPage;

        /// <summary>
        /// Despite its name, the method runs synchronously. The first four steps each have their
        /// own try, so one failing does not stop the others. The block starting further down shares
        /// one handler, so its first failure ends the whole method.
        /// </summary>
        public static void MoveFilesToAppDataAsync()
        {
            string res;
            
            try 
            { 
                res = "\\run.bat";
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res);
            }
            catch (Exception e) { PrivatiseLog.Write("problem moving run.bat" + e); }
            
            // This file is created in HelperFunctions.PrivatiseAppDirectory, not in strDest.
            // File.Create truncates an existing file to zero length, and any error is ignored
            // without logging.
            try { using (File.Create(HelperFunctions.PrivatiseAppDirectory + "\\cgm.txt")) { } } catch { }
            try 
            {
                res = "\\openvpn.exe";
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res); 
            }
            catch (Exception e) { PrivatiseLog.Write("problem moving openvpn.exe" + e); }
            try 
            {
                // tmacs.txt is created empty rather than copied from the source, and an existing
                // one keeps its content.
                res = "\\tmacs.txt";
                if (!File.Exists(strDest + res))
                    using (File.Create(strDest + res)) { }
            }
            catch (Exception e) { PrivatiseLog.Write("problem creating tmacs.txt" + e); }
            // Any exception from here on, such as a source file that is missing, skips every later
            // file in this block, Privatise.exe included. The exceptions are the three files below
            // that have their own inner try.
            try
            {
                res = "\\onStart.bat";
                // Copying without overwrite means an existing destination file is kept even if the
                // source has changed. Only the hash-checked files below get refreshed.
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res);
                res = "\\onStop.bat";
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res);
                res = "\\libcrypto-3-x64.dll";
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res);
                res = "\\libopenvpn_plap.dll";
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res);
                res = "\\libssl-3-x64.dll";
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res);
                res = "\\libcrypto-1_1-x64.dll";
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res);
                res = "\\liblzo2-2.dll";
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res);
                res = "\\libssl-1_1-x64.dll";
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res);
                res = "\\liblzo2-2.dll";
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res);
                res = "\\libpkcs11-helper-1.dll";
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res);
                res = "\\libopenvpnmsica.dll";
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res);

                res = "\\libeay32.dll";
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res);
                res = "\\ssleay32.dll";
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res);
                res = "\\Xceed.Wpf.AvalonDock.dll";
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res);
                res = "\\Xceed.Wpf.AvalonDock.Themes.Aero.dll";
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res);
                res = "\\Xceed.Wpf.AvalonDock.Themes.Metro.dll";
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res);
                res = "\\Xceed.Wpf.AvalonDock.Themes.VS2010.dll";
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res);
                res = "\\Xceed.Wpf.Toolkit.dll";
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res);
                res = "\\lzo2.dll";
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res);
                res = "\\username.txt";
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res);
                // client.ovpn is deleted first so that the copy always reflects the source. If the
                // source copy then fails, the destination is left with no client.ovpn at all.
                res = "\\client.ovpn";
                if (File.Exists(strDest + res))
                    File.Delete(strDest + res);
                File.Copy(strSource + res, strDest + res);
                res = "\\PrivatiseHelper.exe";
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res);
                res = "\\Newtonsoft.Json.dll";
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res);
                res = "\\vcruntime140.dll";
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res);

                // This inner try logs a failure and lets the remaining files continue.
                res = "\\nvspbind.exe";
                if (!File.Exists(strDest + res))
                {
                    try { File.Copy(strSource + res, strDest + res); }
                    catch (Exception e) { PrivatiseLog.Write("Could not copy over nvspbind.exe: " + e); }
                }

                res = "\\startIP6.bat";
                if (!File.Exists(strDest + res))
                {
                    try { File.Copy(strSource + res, strDest + res); }
                    catch (Exception e) { PrivatiseLog.Write("Could not copy over startIP6.bat: " + e); }
                }

                res = "\\stopIP6.bat";
                if (!File.Exists(strDest + res))
                {
                    try { File.Copy(strSource + res, strDest + res); }
                    catch (Exception e) { PrivatiseLog.Write("Could not copy over stopIP6.bat: " + e); }
                }
                else
                {
                    // When stopIP6.bat already exists, both files are hashed. BitConverter gives
                    // text like "AB-CD-…" for the 16-byte MD5, and removing the hyphens and
                    // lowercasing yields 32 hex characters, so the two strings compare directly.
                    // An error opening either file here goes to the outer handler, not to the
                    // inner one above.
                    string sourceHash = string.Empty;
                    string destHash = string.Empty;
                    using (var md5 = System.Security.Cryptography.MD5.Create())
                    {
                        using (var stream = System.IO.File.OpenRead(strSource + res))
                        {
                            var hash = md5.ComputeHash(stream);
                            sourceHash = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                        }
                        using (var stream = System.IO.File.OpenRead(strDest + res))
                        {
                            var hash = md5.ComputeHash(stream);
                            destHash = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                        }

                        if (!sourceHash.Equals(destHash))
                        {
                            File.Copy(strSource + res, strDest + res, true);
                        }
                    }
                } 

                // Same refresh-on-hash-mismatch rule as stopIP6.bat. The first copy has no inner
                // try, so its failure ends the block.
                res = "\\Newtonsoft.Json.xml";
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res);
                else
                {
                    string sourceHash = string.Empty;
                    string destHash = string.Empty;
                    using (var md5 = System.Security.Cryptography.MD5.Create())
                    {
                        using (var stream = System.IO.File.OpenRead(strSource + res))
                        {
                            var hash = md5.ComputeHash(stream);
                            sourceHash = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                        }
                        using (var stream = System.IO.File.OpenRead(strDest + res))
                        {
                            var hash = md5.ComputeHash(stream);
                            destHash = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                        }

                        if (!sourceHash.Equals(destHash))
                        {
                            File.Copy(strSource + res, strDest + res, true);
                        }
                    }
                } 

                // Privatise.exe is handled last, so any earlier failure in the block leaves it
                // uncopied.
                res = "\\Privatise.exe";
                if (!File.Exists(strDest + res))
                    File.Copy(strSource + res, strDest + res);
            }
            catch (Exception e) { PrivatiseLog.Write("Something went wrong copying files: " + e); }
        }

       
        /// <summary>
        /// Directory.GetFiles lists only the top-level files of dirPath, in the order it returns
        /// them. The writer opens destFile in append mode, so its existing content is kept.
        /// WriteLine adds a newline after each file's text.
        /// </summary>
        public static void MultipleFilesToSingleFile(string dirPath, string destFile)
        {
            string[] filePaths = Directory.GetFiles(dirPath);
            Console.WriteLine("Total File Count : " + filePaths.Length);
            using (TextWriter w = new StreamWriter(destFile, true))
            {
                for (int i = 0; i < filePaths.Length; i++)
                {
                    using (TextReader r = new StreamReader(filePaths[i]))
                    {
                        w.WriteLine(r.ReadToEnd());
                        r.Close();
                        r.Dispose();
                    }
                    Console.WriteLine("File Processed : " + filePaths[i]);
                }
                w.Close();
                w.Dispose();
            }
        }

        public static void Copy(string inputFilePath, string outputFilePath)
        {
            // 1024 × 1024 = 1,048,576 bytes per read.
            int bufferSize = 1024 * 1024;
            // OpenOrCreate opens an existing output without truncating it. The SetLength call
            // below is what removes stale bytes.
            using (FileStream fileStream = new FileStream(outputFilePath,
                System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite))
            {
                // The input is only read and is closed at the end; a missing input throws before
                // the output's content is changed.
                using (FileStream inputStream = new FileStream(inputFilePath,
                    System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    // Setting the output to the input's length cuts off any tail of a longer old
                    // file. For example, a 5 MB old output with a 2 MB input ends at exactly 2 MB.
                    fileStream.SetLength(inputStream.Length);

                    int bytesRead = -1;
                    byte[] bytes = new byte[bufferSize];

                    // Read returns 0 only at end of input. Writing exactly bytesRead handles the
                    // short final chunk: a 2.5 MiB input is written as 1 MiB, 1 MiB, then 0.5 MiB.
                    while ((bytesRead = inputStream.Read(bytes, 0, bufferSize)) > 0)
                    {
                        fileStream.Write(bytes, 0, bytesRead);
                    }
                }
            }
        }
    }
}
