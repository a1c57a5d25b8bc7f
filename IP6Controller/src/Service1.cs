/*
 * A Windows service that starts, restarts, updates and uninstalls a client application, and on
 * request reconfigures network adapters, VPN registry settings and a WireGuard tunnel. When
 * OnStart gets fewer than two arguments it restarts the client process; otherwise it stores paths
 * in static fields. The custom-command handler reads those fields and the static registry keys for
 * the numbered commands 128 to 151. Most commands build a cmd.exe command line, run it in a hidden
 * child process, and log any failure instead of rethrowing it. Some commands hand data over
 * through text files in localPath, so order matters: 134 writes tapName.txt and cgm3.txt, and 135
 * reads them back.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Diagnostics;
using System.Security.Principal;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using PrivatiseHelper;

namespace IP6Controller
{
    public partial class Service1 : ServiceBase
    {
        /// <summary>
        /// Executable that StartProcess runs for command 130 (logged as turning IPv6 off). It is
        /// set from args[0] in OnStart and stays null until then.
        /// </summary>
        public static string stopIP6 = null;
        /// <summary>
        /// Executable that StartProcess runs for commands 128 and 131 and from OnStop. It is set
        /// from args[1] in OnStart.
        /// </summary>
        public static string startIP6 = null;
        /// <summary>
        /// Working directory for the text files, keys and installers that the commands read and
        /// write. It is set from args[2], and command 129 also points the OpenVPN registry paths at
        /// it.
        /// </summary>
        public static string localPath = null;
        /// <summary>
        /// Address read back from cgm3.txt by commands 134 and 135. Only command 134 passes it on,
        /// to netsh.
        /// </summary>
        public static string staticIP = null;
        /// <summary>
        /// Folder that the update command (136) copies the new executable into and launches it
        /// from. It is set from args[3].
        /// </summary>
        public static string startPath = null;
        /// <summary>
        /// Line number worked out by the first step of command 134 and used by its second step. If
        /// the first step fails, it keeps its previous value.
        /// </summary>
        public static int nameNumber;

        /// <summary>
        /// Uses the 64-bit view of HKLM, so the keys below resolve in the 64-bit registry even when
        /// the process runs as 32-bit.
        /// </summary>
        public static RegistryKey regKeySpecific = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        /// <summary>
        /// Opened writable when the type is initialised. OpenSubKey returns null for a missing key,
        /// and then every use in commands 129, 133, 144 and 147 throws inside its try block and is
        /// logged.
        /// </summary>
        public static RegistryKey ovpnDir = regKeySpecific.OpenSubKey(@"SOFTWARE\OpenVPN", true);
        /// <summary>
        /// The machine-wide Run key, whose values start programs at each user logon. Commands 141
        /// and 142 add and remove the client's entry here.
        /// </summary>
        public static RegistryKey rkRun = regKeySpecific.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);

        public Service1()
        {
            // Must run first, because it sets ServiceName to the designer default that the
            // assignment below replaces.
            InitializeComponent();
            // Without this flag the service runtime never calls OnSessionChange.
            this.CanHandleSessionChangeEvent = true;
            this.ServiceName = "PrivatiseIP6Service";
            // AutoLog makes the base class record start, stop, pause and continue events in the
            // Application event log.
            this.AutoLog = true;
            this.CanHandlePowerEvent = true;
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.CanStop = true;
        }
        /// <summary>
        /// Only a session unlock is handled: it hands run.bat to StartProcessAsCurrentUser. Other
        /// reasons fall through the switch and do nothing.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {

            switch (changeDescription.Reason)
            {
                case SessionChangeReason.SessionUnlock:
                    try
                    {
                        PrivatiseLog.Write("Session Changed Found");
                        // A failure to launch the batch file is logged, and the unlock is
                        // otherwise ignored.
                        ProcessExtensions.StartProcessAsCurrentUser(@"C:\ProgramData\Privatise\run.bat");
                    }
                    catch(Exception eu) { PrivatiseLog.Write("Restart on session change " + eu); }
                    break;
            }
        }
        /// <summary>
        /// With zero or one argument, both branches below force-kill the client and relaunch it.
        /// With more arguments, the values are stored for later commands and the client is not
        /// touched.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try 
            {
                // With no arguments, stopIP6, startIP6, localPath and startPath keep their current
                // values, which are null on a fresh start.
                if (args.Length < 1)
            {
                try
                {
                    // taskkill /F /T ends the client and its child processes by force. WaitForExit
                    // ensures the old instance is gone before the new one is started.
                    Process p = new Process();
                    // Redirect the output stream of the child process.                  
                    ProcessStartInfo cmdInfo = new ProcessStartInfo();
                    cmdInfo.UseShellExecute = false;
                    cmdInfo.CreateNoWindow = true;
                    cmdInfo.Verb = "runas";
                    cmdInfo.RedirectStandardOutput = true;
                    cmdInfo.FileName = "CMD.exe";
                    cmdInfo.Arguments = "/C taskkill /IM Privatise.exe /F /T";
                    p.StartInfo = cmdInfo;
                    p.Start();
                    p.WaitForExit();
                    // The path is wrapped in quotes because "Program Files" contains a space.
                    ProcessExtensions.StartProcessAsCurrentUser("\"C:" + @"\Program Files\Privatise\Privatise.exe" + "\"");
                }
                    catch (Exception e) 
                    {
                        PrivatiseLog.Write("problem stopping Privatise: " + e.ToString());
                    }
            }
            else if (args.Length == 1)
            {
                    try
                    {
                        Process p = new Process();
                        // Redirect the output stream of the child process.                  
                        ProcessStartInfo cmdInfo = new ProcessStartInfo();
                        cmdInfo.UseShellExecute = false;
                        cmdInfo.CreateNoWindow = true;
                        cmdInfo.Verb = "runas";
                        cmdInfo.RedirectStandardOutput = true;
                        cmdInfo.FileName = "CMD.exe";
                        cmdInfo.Arguments = "/C taskkill /F /T /IM Privatise.exe";
                        p.StartInfo = cmdInfo;
                        p.Start();
                        p.WaitForExit();
                    ProcessExtensions.StartProcessAsCurrentUser("\"C:" + @"\Program Files\Privatise\Privatise.exe" + "\"");
                }
                    catch (Exception e) 
                    {
                        PrivatiseLog.Write("problem stopping Privatise: " + e.ToString());
                    }
            }
            else
            {
                // Two or three arguments also reach this branch. args[2] or args[3] then throws
                // IndexOutOfRangeException, which the outer catch logs after the earlier fields
                // have already been assigned.
                stopIP6 = args[0];
                startIP6 = args[1];
                localPath = args[2];
                startPath = args[3];
                PrivatiseLog.Write("**IP6Service**: Service started successfully ");
            }
            }
            catch (Exception e)
            {
                PrivatiseLog.Write(stopIP6);
                PrivatiseLog.Write("**IP6Service**: Something went wrong when starting the service: " + e.ToString());
            }

        }
        /// <summary>
        /// Handles codes sent through ServiceController.ExecuteCommand; Windows reserves 0 to 127,
        /// so custom codes start at 128. Every case except 128, 130 and 131 wraps its work in
        /// try/catch. Those three call StartProcess directly, so an exception there leaves this
        /// method.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            base.OnCustomCommand(command);
            switch (command)
            {
                case 128:
                    // Performs the same action as 131 with a different log line. StartProcess does
                    // not wait, so the log entry does not mean the program has finished.
                    StartProcess(startIP6);
                    PrivatiseLog.Write("**IP6Service**: Stopped IP6 and Refreshed IP4 Successfully");
                    break;
                case 129:
                    PrivatiseLog.Write("***IPService***: Attempting to update registry");
                    try
                    {
                        // The three values are written one after another, so a failure partway
                        // leaves the earlier values already changed.
                        ovpnDir.SetValue("config_dir", localPath, RegistryValueKind.String);
                        ovpnDir.SetValue("log_dir", localPath, RegistryValueKind.String);
                        ovpnDir.SetValue("exe_path", localPath + @"\openvpn.exe", RegistryValueKind.String);
                        PrivatiseLog.Write("**IP6Service**: Registry values Updated Successfully");
                    }
                    catch (Exception e)
                    {
                        PrivatiseLog.Write("**IP6Service**: Something went wrong when updating the registry " + e.ToString());
                    }
                    break;
                case 130:
                    PrivatiseLog.Write("Turning OFF IP6.");
                    // Runs stopIP6. If it is still null, Process.Start throws, and this case has
                    // no catch.
                    StartProcess(stopIP6);
                    break;
                case 131:
                    PrivatiseLog.Write("Turning ON IP6");
                    StartProcess(startIP6);
                    break;
                // Saves the default gateway to gateway.txt, and its MAC address from the ARP cache
                // to cgm.txt.
                case 132:
                    try
                    {
                        // Retrieve the gateway by checking each network interface to find one that isnt the VPN we are connected to
                        IPAddress gateway = null;
                        // Goes through the adapters in the order the system returns them and stops
                        // at the first IPv4 gateway that is not one of the two excluded addresses.
                        var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces().ToList();
                        if (networkInterfaces.Any())
                        {
                            foreach (var networkInterface in networkInterfaces)
                            {
                                var ipProperties = networkInterface.GetIPProperties();
                                // Adapters without IP properties or without any gateway are
                                // skipped.
                                if (ipProperties == null) { continue; }

                                var gateways = ipProperties.GatewayAddresses;
                                if (!gateways.Any()) { continue; }

                                // "InterNetwork" is the IPv4 address family, so IPv6 gateways on
                                // the same adapter are ignored.
                                var tempGateway = gateways.FirstOrDefault(g => g.Address.AddressFamily.ToString() == "InterNetwork");
                                if (tempGateway != null && tempGateway.Address.ToString() != "10.8.0.1" && tempGateway.Address.ToString() != "10.9.0.1") { gateway = tempGateway.Address; break; }
                            }
                        }
                        // If no adapter qualified, gateway is still null and this line throws
                        // NullReferenceException. The catch logs it, and no file is written.
                        string gate = gateway.ToString();

                        // write out the gateway
                        System.IO.File.WriteAllText(localPath + @"\gateway.txt", gate);

                        // Run the arp command to retreieve the MAC of the gateway
                        Process p = new Process();
                        ProcessStartInfo cmdInfo = new ProcessStartInfo();
                        cmdInfo.UseShellExecute = false;
                        cmdInfo.RedirectStandardOutput = true;
                        cmdInfo.FileName = "CMD.exe";
                        cmdInfo.Arguments = "/c arp -a | findstr \" \\<" + gate + "\\>"; 
                        p.StartInfo = cmdInfo;
                        p.Start();

                        // Output is read to the end before WaitForExit. Waiting first could block
                        // if cmd filled the redirected pipe.
                        string output = p.StandardOutput.ReadToEnd();
                        // Filter the output of the arp command down to the mac address
                        Regex r = new Regex("^(?:[0-9a-fA-F]{2}:){5}[0-9a-fA-F]{2}|(?:[0-9a-fA-F]{2}-){5}[0-9a-fA-F]{2}|(?:[0-9a-fA-F]{2}){5}[0-9a-fA-F]{2}$");
                        MatchCollection m = r.Matches(output);
                        // m[0] throws ArgumentOutOfRangeException when nothing matched. In that
                        // case cgm.txt is not written, but gateway.txt already has been.
                        string mac = m[0].ToString();

                        // Write the mac to cgm
                        System.IO.File.WriteAllText(localPath + @"\cgm.txt", mac);

                        // Runs only after cmd's output has been fully read, as explained above.
                        p.WaitForExit();
                    }
                    catch (Exception e)
                    {
                        PrivatiseLog.Write("Something went wrong inserting into cgm file " + e);
                    }
                    break;
                case 133:
                    try
                    {
                        // Copies the stored username into newuser.txt unless it equals the
                        // placeholder "DefaultUsername".
                        Object key = ovpnDir.GetValue("username");
                        if (key as string != "DefaultUsername")
                            System.IO.File.WriteAllText(localPath + @"\newuser.txt", key as string);
                    }catch(Exception e) {PrivatiseLog.Write("something went wrong opening registry username: "+e);}
                    break;
                case 134:
                    try 
                    {
                        try 
                        {
                            Process process = new Process();
                            ProcessStartInfo startInfo = new ProcessStartInfo();
                            startInfo.UseShellExecute = false;
                            startInfo.RedirectStandardOutput = true;
                            startInfo.FileName = "C:\\Windows\\System32\\cmd.exe";
                            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            startInfo.CreateNoWindow = true;
                            // findstr /N puts the line number and a colon in front of each
                            // matching line, e.g. "27:   Description . . . : TAP...".
                            startInfo.Arguments = "/c ipconfig /all | findstr /N TAP";
                            process.StartInfo = startInfo;
                            process.Start();

                            // Holds the whole numbered listing. Only the first two characters are
                            // parsed, so when several lines contain TAP, the first one decides.
                            string output = process.StandardOutput.ReadToEnd();
                            // Takes two characters as the line number and subtracts 3 to point at
                            // an earlier line of the same ipconfig output: "27:" gives 24. A
                            // one-digit number leaves "9:", int.Parse fails, and the catch only
                            // logs, so the old nameNumber stays.
                            nameNumber = int.Parse(output.Substring(0, 2)) - 3;
                            System.IO.File.WriteAllText(localPath + @"\cgm2.txt", nameNumber.ToString());
                        }
                            catch { PrivatiseLog.Write("Something went wrong with opening CMD"); }

                        try 
                        {
                        
                            Process process2 = new Process();
                            ProcessStartInfo startInfo2 = new ProcessStartInfo();
                            startInfo2.UseShellExecute = false;
                            startInfo2.RedirectStandardOutput = true;
                            startInfo2.WindowStyle = ProcessWindowStyle.Hidden;
                            startInfo2.FileName = "C:\\Windows\\System32\\cmd.exe";
                            startInfo2.CreateNoWindow = true;
                            // The listing is numbered the same way as the first run, so nameNumber
                            // refers to a line of it. Only lines containing "Ethernet" are kept.
                            startInfo2.Arguments = "/c ipconfig /all | findstr /N Ethernet*";
                            process2.StartInfo = startInfo2;
                            process2.Start();

                            string output = process2.StandardOutput.ReadToEnd();


                            // Captures the whole line whose number prefix begins with nameNumber,
                            // up to the line break.
                            Match match = Regex.Match(output, "^(" + nameNumber + "[^\n\r]+)");
                            string line = match.ToString();

                            // Removes the first 20 characters and every colon. "24:Ethernet
                            // adapter Ethernet 2:" loses "24:Ethernet adapter " (3 + 17
                            // characters) and becomes "Ethernet 2". An empty match makes Remove
                            // throw, and the catch ends the command.
                            string tapName = line.Remove(0, 20).Replace(@":", string.Empty);

                            System.IO.File.WriteAllText(localPath + @"\tapName.txt", tapName);

                            // Write out staticIP
                            Process process3 = new Process();
                            ProcessStartInfo startInfo3 = new ProcessStartInfo();
                            startInfo3.UseShellExecute = false;
                            startInfo3.CreateNoWindow = true;
                            startInfo3.WindowStyle = ProcessWindowStyle.Hidden;
                            startInfo3.RedirectStandardOutput = true;
                            startInfo3.FileName = "C:\\Windows\\System32\\cmd.exe";
                            // The quotes keep a name with spaces such as "Ethernet 2" as one
                            // argument. findstr with the two words "IP Address" matches lines
                            // containing either word.
                            startInfo3.Arguments = "/c netsh interface ipv4 show address \"" + tapName + "\" | findstr \"IP Address\" ";
                            process3.StartInfo = startInfo3;
                            process3.Start();

                            string tapAddress = process3.StandardOutput.ReadToEnd().Replace(" ", "").Remove(0, 9).Replace(@":", string.Empty);

                            System.IO.File.WriteAllText(localPath + @"\cgm3.txt", tapAddress);
                        } 
                            catch { PrivatiseLog.Write("Something went wrong with opening CMD"); break; }

                        // Each file's first line is used. First() throws on an empty file, and the
                        // outer catch logs it before any netsh call runs.
                        staticIP = System.IO.File.ReadLines(localPath + @"\cgm3.txt").First();
                        string new_gate = System.IO.File.ReadLines(localPath + @"\nasGateway.txt").First();
                        string eth_name = System.IO.File.ReadLines(localPath + @"\tapName.txt").First();
                        // Values containing cmd metacharacters are rejected before they are pasted
                        // into the netsh command lines below. break leaves the switch without
                        // touching the adapter.
                        if (!IsSafeArgument(staticIP) || !IsSafeArgument(new_gate) || !IsSafeArgument(eth_name))
                        {
                            PrivatiseLog.Write("CUSTOM STATIC IP ERROR: invalid adapter settings");
                            break;
                        }

                        Process process4 = new Process();
                        ProcessStartInfo cmdInfo2 = new ProcessStartInfo();
                        cmdInfo2.UseShellExecute = false;
                        cmdInfo2.CreateNoWindow = true;
                        cmdInfo2.Verb = "runas";
                        cmdInfo2.RedirectStandardOutput = true;
                        cmdInfo2.FileName = "CMD.exe";
                        cmdInfo2.Arguments = "/C netsh interface ipv4 set address \"" + eth_name + "\" static " + staticIP + " 255.255.255.0 " + new_gate;
                        process4.StartInfo = cmdInfo2;
                        process4.Start();
                        // netsh's reply is logged, so a rejected address shows up in the log.
                        string netshOutput = process4.StandardOutput.ReadToEnd();
                        PrivatiseLog.Write(netshOutput);

                    Process process5 = new Process();
                        ProcessStartInfo cmdInfo5 = new ProcessStartInfo();
                        cmdInfo5.UseShellExecute = false;
                        cmdInfo5.CreateNoWindow = true;
                        cmdInfo5.RedirectStandardOutput = true;
                        cmdInfo5.FileName = "CMD.exe";
                        cmdInfo5.Verb = "runas";
                        cmdInfo5.Arguments = "/c netsh interface ipv4 set address \"" + eth_name + "\" static " + staticIP + " 255.255.255.0 " + new_gate;
                        process5.StartInfo = cmdInfo5;
                        process5.Start();
                        process4.StandardOutput.ReadToEnd();


                    // process6 is set up before the branches below choose its Arguments. Each
                    // branch either sets them or leaves the switch with break.
                    Process process6 = new Process();
                        ProcessStartInfo cmdInfo6 = new ProcessStartInfo();
                        cmdInfo6.UseShellExecute = false;
                        cmdInfo6.CreateNoWindow = true;
                        cmdInfo6.RedirectStandardOutput = true;
                        cmdInfo6.FileName = "CMD.exe";
                        cmdInfo6.Verb = "runas";
                        // This file is read after the address has already been changed, so a
                        // missing file skips only the DNS step. Contains is case-sensitive, so
                        // "True" counts as disabled.
                        string dnsEnabled = System.IO.File.ReadLines(localPath + @"\dnsEnabled.txt").First();
                        if (dnsEnabled.Contains("true"))
                        {
                            PrivatiseLog.Write("DNS ENABLED");
                            // Whether dns2.txt exists decides between one and two DNS servers.
                            // dns.txt must exist in both cases.
                            if (System.IO.File.Exists(localPath + @"\dns2.txt"))
                            {
                                PrivatiseLog.Write("RUNNING DNS STATIC");
                                string dnsinfo1 = System.IO.File.ReadLines(localPath + @"\dns.txt").First();
                                string dnsinfo2 = System.IO.File.ReadLines(localPath + @"\dns2.txt").First();
                                if (!IsSafeArgument(dnsinfo1) || !IsSafeArgument(dnsinfo2))
                                {
                                    PrivatiseLog.Write("CUSTOM STATIC IP ERROR: invalid DNS settings");
                                    break;
                                }
                                // Three commands joined with &, so each runs even if an earlier
                                // one fails. They set the primary server, add the second one at
                                // index 2, and flush the resolver cache.
                                cmdInfo6.Arguments = "/c netsh interface ipv4 set dnsservers \"" + eth_name + "\" static " + dnsinfo1 + " & netsh interface ipv4 add dnsservers \"" + eth_name + "\" " + dnsinfo2 + " index=2" + " & ipconfig /flushdns";
                                PrivatiseLog.Write("/c netsh interface ipv4 set dnsservers \"" + eth_name + "\" static " + dnsinfo1 + " & netsh interface ipv4 add dnsservers \"" + eth_name + "\" " + dnsinfo2 + " index=2" + " & ipconfig /flushdns");
                            }
                            else
                            {
                                string dnsinfo1 = System.IO.File.ReadLines(localPath + @"\dns.txt").First();
                                if (!IsSafeArgument(dnsinfo1))
                                {
                                    PrivatiseLog.Write("CUSTOM STATIC IP ERROR: invalid DNS settings");
                                    break;
                                }
                            cmdInfo6.Arguments = "/c netsh interface ipv4 set dnsservers \"" + eth_name + "\" static " + dnsinfo1;
                            }
                    }
                        else
                        {
                            // With DNS disabled, the adapter gets the fixed server 10.8.0.1.
                            cmdInfo6.Arguments = "/c netsh interface ipv4 set dnsservers \"" + eth_name + "\" static " + "10.8.0.1";
                        }
                        process6.StartInfo = cmdInfo6;
                        // ReadToEnd blocks until cmd closes its output, so the case finishes only
                        // after the DNS change completes.
                        process6.Start();
                        process6.StandardOutput.ReadToEnd();


                    }
                    catch (Exception e)
                    {
                        PrivatiseLog.Write("CUSTOM STATIC IP ERROR " + e);
                    }
                    break;
                case 135:
                try
                    {
                        // staticIP is refreshed here, but this command only needs the adapter name
                        // from tapName.txt, which command 134 writes.
                        staticIP = System.IO.File.ReadLines(localPath + @"\cgm3.txt").First();
                        string eth_name = System.IO.File.ReadLines(localPath + @"\tapName.txt").First();
                        if (!IsSafeArgument(eth_name))
                        {
                            PrivatiseLog.Write("DHCP NOT SET: invalid adapter name");
                            break;
                        }

                        Process process = new Process();
                        ProcessStartInfo cmdInfo2 = new ProcessStartInfo();
                        cmdInfo2.UseShellExecute = false;
                        cmdInfo2.CreateNoWindow = true;
                        cmdInfo2.Verb = "runas";
                        cmdInfo2.RedirectStandardOutput = true;
                        cmdInfo2.FileName = "CMD.exe";
                        // Switches the adapter's address back to DHCP, and then its DNS servers,
                        // reversing what command 134 set.
                        cmdInfo2.Arguments = "/c netsh interface ipv4 set address \"" + eth_name + "\" dhcp";
                        process.StartInfo = cmdInfo2;
                        process.Start();
                        process.StandardOutput.ReadToEnd();
                        Process process2 = new Process();
                        ProcessStartInfo cmdInfo3 = new ProcessStartInfo();
                        cmdInfo3.UseShellExecute = false;
                        cmdInfo3.RedirectStandardOutput = true;
                        cmdInfo3.FileName = "CMD.exe";
                        cmdInfo3.CreateNoWindow = true;
                        cmdInfo3.Verb = "runas";
                        cmdInfo3.Arguments = "/c netsh interface ipv4 set dnsservers \"" + eth_name + "\" dhcp";
                        process2.StartInfo = cmdInfo3;
                        process2.Start();
                        process.StandardOutput.ReadToEnd();

                }
                    catch (Exception e)
                    {
                        PrivatiseLog.Write("DHCP NOT SET: " + e);
                    }
                    break;
                // The update runs in three separate try blocks: stop the other service, kill the
                // client, then copy and relaunch. A failure in one step is logged and the next
                // step still runs.
                case 136://Update
                    try
                    {
                        // Try to stop the service normally the normal way
                        PrivatiseLog.Write("UPDATE 404: Stopping service");
                        ServiceController sc = new ServiceController("PrivatiseService", Environment.MachineName);

                        sc.Refresh();
                        if (sc.Status == ServiceControllerStatus.Running)
                        {
                            // Stop is only requested while the service is Running. A service that
                            // is already stopping is simply waited on by the loop below.
                            sc.Stop();
                        }
                        // Polls every 100 ms and gives up after 201 polls, about 20 seconds. After
                        // that, "Service stopped" is logged whatever the final status is.
                        int sTimeout = 0;

                        while (!sc.Status.Equals(ServiceControllerStatus.Stopped))
                        {
                            Thread.Sleep(100);
                            sc.Refresh();

                            sTimeout++;
                            if (sTimeout > 200)
                            {
                                break;
                            }
                        }
                        PrivatiseLog.Write("UPDATE 404: Service stopped");
                    }
                    catch (Exception e)
                    {
                        PrivatiseLog.Write("UPDATE 404: " + e.Source + " - " + e.Message);
                    }
                    // Kill the UI process
                    try
                    {
                        PrivatiseLog.Write("UPDATE 505: Terminating Host Application");
                        // ProcessName has no file extension, so the running client matches the
                        // "Privatise" comparison.
                        foreach (Process process in Process.GetProcesses())
                        {
                            if (process.ProcessName == @"Privatise.exe" || process.ProcessName == "Privatise")
                            {
                                // Kill if the UI process
                                process.Kill();
                                PrivatiseLog.Write("UPDATE 505: Application Terminated");
                            }
                        }

                        // Fixed pause of six one-second sleeps, since total reaches 6 before the
                        // break. The copy below therefore starts about six seconds after the kill.
                        int total = 0;
                        while (true)
                        {
                            Thread.Sleep(1000);
                            total++;
                            if (total > 5)
                            {
                                break;

                            }
                        }
                    }
                    catch (Exception e)
                    {
                        PrivatiseLog.Write("UPDATE 505: " + e.Source + " - " + e.Message);
                    }
                   
                    // Update required files
                    try
                    {
                        PrivatiseLog.Write("UPDATE 606: Copying Files");
                        // Core app

                        File.Copy(localPath + @"\update\Privatise.exe", startPath + @"\Privatise.exe", true);
                        
                        // Start the Host Application
                        PrivatiseLog.Write("UPDATE 606: Starting Host Application");
                        // Shares a try block with the copy, so the relaunch is skipped whenever
                        // the copy throws.
                        ProcessExtensions.StartProcessAsCurrentUser(startPath + @"\Privatise.exe");
                        PrivatiseLog.Write("UPDATE 606: Host Application Started");
                    }
                    catch (Exception e)
                    {
                        PrivatiseLog.Write("UPDATE 606: " + e.Source + " - " + e.Message);
                    }
                    break;
                case 137: //installWG
                    try
                    {
                        PrivatiseLog.Write("PrivatiseWG installing");
                        Process p = new Process();
                        // Redirect the output stream of the child process.                  
                        ProcessStartInfo cmdInfo7 = new ProcessStartInfo();
                        cmdInfo7.UseShellExecute = false;
                        cmdInfo7.CreateNoWindow = true;
                        cmdInfo7.Verb = "runas";
                        cmdInfo7.RedirectStandardOutput = true;
                        cmdInfo7.FileName = "msiexec.exe";

                        // Quiet MSI install (/q) from localPath with the DO_NOT_LAUNCH property
                        // set.
                        cmdInfo7.Arguments = "/i " + localPath + @"\privatisewg.msi /q DO_NOT_LAUNCH=True";
                        PrivatiseLog.Write("/i " + localPath + @"\privatisewg.msi /q DO_NOT_LAUNCH=True");
                        p.StartInfo = cmdInfo7;
                        p.Start();
                        // The command does not return until msiexec exits.
                        p.WaitForExit();
                    }
                    catch (Exception e)
                    {
                        PrivatiseLog.Write("PRIVATISEWG UNABLE TO RUN: " + e);
                    }
                    break;
                case 138:
                    try
                    {
                        PrivatiseLog.Write("PrivatiseWG adding Keys");
                        PrivatiseLog.Write("/c wg genkey > \"" + localPath + @"\wireguard_private.key" + "\"" + " && type \"" + localPath + @"\wireguard_private.key" + "\"" + " | wg pubkey > \"" + localPath + @"\wireguard_public.key" + "\"");
                        Process p = new Process();
                        // Redirect the output stream of the child process.                  
                        ProcessStartInfo cmdInfo = new ProcessStartInfo();
                        cmdInfo.UseShellExecute = false;
                        cmdInfo.CreateNoWindow = true;
                        cmdInfo.Verb = "runas";
                        cmdInfo.RedirectStandardOutput = true;
                        cmdInfo.FileName = "CMD.exe";
                        // Writes a private key file, and then, only if that succeeded (&&), pipes
                        // it through wg pubkey into the public key file. Both files go to
                        // localPath.
                        cmdInfo.Arguments = "/c wg genkey > \"" + localPath + @"\wireguard_private.key" + "\"" + " && type \"" + localPath + @"\wireguard_private.key" + "\"" + " | wg pubkey > \"" + localPath + @"\wireguard_public.key" + "\"";
                        p.StartInfo = cmdInfo;
                        p.Start();
                        p.WaitForExit();
                    }
                    catch (Exception e)
                    {
                        PrivatiseLog.Write("creating keys failed: " + e);
                    }
                    break;
                case 139: //start PrivatiseWG
                    try
                    {
                        // %ProgramW6432% expands to the 64-bit Program Files folder even inside a
                        // 32-bit process.
                        string pathWG = Environment.ExpandEnvironmentVariables("%ProgramW6432%");
                        PrivatiseLog.Write("starting PrivatiseGuard");
                        PrivatiseLog.Write("/C \"C:\\Program Files\\WireGuard\\wireguard.exe\" /installtunnelservice \"" + localPath + @"\wireguard.conf" + "\"");
                        Process p = new Process();
                        // Redirect the output stream of the child process.                  
                        ProcessStartInfo cmdInfo5 = new ProcessStartInfo();
                        cmdInfo5.UseShellExecute = false;
                        cmdInfo5.CreateNoWindow = true;
                        cmdInfo5.Verb = "runas";
                        cmdInfo5.RedirectStandardOutput = true;
                        cmdInfo5.FileName = "CMD.exe";
                        // Installs localPath\wireguard.conf as a tunnel service. WireGuard names
                        // the tunnel after the config file, which is why command 140 removes the
                        // one called "wireguard".
                        cmdInfo5.Arguments = "/C \"" + pathWG + "\\WireGuard\\wireguard.exe\" /installtunnelservice " + localPath + @"\wireguard.conf";
                        p.StartInfo = cmdInfo5;
                        p.Start();
                        p.WaitForExit();
                    }
                    catch (Exception e)
                    {
                        PrivatiseLog.Write("Something went wrong launching wireguard: " + e);
                    }
                    break;
                case 140: // stop PrivatiseWG
                    try
                    {
                        string pathWG = Environment.ExpandEnvironmentVariables("%ProgramW6432%");

                        PrivatiseLog.Write("stopping PrivatiseGuard");
                        PrivatiseLog.Write("/C \"" + pathWG + "\\WireGuard\\wireguard.exe\" /uninstalltunnelservice wireguard");
                        Process p = new Process();
                        // Redirect the output stream of the child process.                  
                        ProcessStartInfo cmdInfo6 = new ProcessStartInfo();
                        cmdInfo6.UseShellExecute = false;
                        cmdInfo6.CreateNoWindow = true;
                        cmdInfo6.Verb = "runas";
                        cmdInfo6.RedirectStandardOutput = true;
                        cmdInfo6.FileName = "CMD.exe";
                        cmdInfo6.Arguments = "/C \"" + pathWG + "\\WireGuard\\wireguard.exe\" /uninstalltunnelservice wireguard";
                        p.StartInfo = cmdInfo6;
                        p.Start();
                        p.WaitForExit();
                    }
                    catch (Exception e)
                    {
                        PrivatiseLog.Write("Something went wrong launching wireguard: " + e);
                    }
                    break;
                case 141:
                    PrivatiseLog.Write("Adding to Registry");
                    try
                    {
                        PrivatiseLog.Write("Adding to Registry");
                        // Creates or overwrites the value, so the client starts at every logon for
                        // every user.
                        rkRun.SetValue("Privatise", @"C:\Program Files\Privatise\Privatise.exe");
                    }
                    catch (Exception e)
                    {
                        PrivatiseLog.Write("Exception on adding to registry: " + e);
                    }

                    break;
                case 142: 
                    try
                    {
                        // With throwOnMissingValue set to false, removing a value that is absent
                        // does nothing.
                        rkRun.DeleteValue("Privatise", false);
                    }
                    catch (Exception e)
                    {
                        PrivatiseLog.Write("Exception on adding to registry: " + e);
                    }

                    break;
                case 143:
                    try
                    {
                        Process p = new Process();
                        // Redirect the output stream of the child process.                  
                        ProcessStartInfo cmdInfo10 = new ProcessStartInfo();
                        cmdInfo10.UseShellExecute = false;
                        cmdInfo10.CreateNoWindow = true;
                        cmdInfo10.Verb = "runas";
                        cmdInfo10.RedirectStandardOutput = true;
                        cmdInfo10.FileName = "CMD.exe";
                        // Force-kills the client and its child processes and waits for taskkill to
                        // finish.
                        cmdInfo10.Arguments = "/C taskkill /IM Privatise.exe /F /T";
                        p.StartInfo = cmdInfo10;
                        p.Start();
                        p.WaitForExit();

                    }
                    catch (Exception e)
                    {
                        PrivatiseLog.Write("problem stopping Privatise: " + e.ToString());
                    }

                    // A fixed three-second pause. The relaunch below runs whether or not the kill
                    // succeeded.
                    Thread.Sleep(3000);
                    try
                    {
                        ProcessExtensions.StartProcessAsCurrentUser(@"C:\Program Files\Privatise\Privatise.exe");
                    }
                    catch (Exception e)
                    {
                        PrivatiseLog.Write("problem starting Privatise" + e.ToString());
                    }
                    break;
                case 144:
                    try
                    {
                        //pull the team id/partner id from registry
                        Object teamID = ovpnDir.GetValue("TEAMID");
                        Object partnerID = ovpnDir.GetValue("PARTNERID");
                        string team_id = teamID as string;
                        string partner_id = partnerID as string;
                        // Missing IDs (null) are allowed and become empty text when concatenated
                        // into the command. IDs that are present must pass IsSafeArgument, because
                        // they are pasted into a cmd line.
                        if ((team_id != null && !IsSafeArgument(team_id)) || (partner_id != null && !IsSafeArgument(partner_id)))
                        {
                            PrivatiseLog.Write("couldn't upgrade: invalid team or partner id");
                            break;
                        }
                        Process processFinal = new Process();
                        ProcessStartInfo cmdInfoFinal = new ProcessStartInfo();
                        cmdInfoFinal.UseShellExecute = false;
                        cmdInfoFinal.CreateNoWindow = true;
                        cmdInfoFinal.Verb = "runas";
                        cmdInfoFinal.RedirectStandardOutput = true;
                        cmdInfoFinal.FileName = "CMD.exe";
                        // The steps are joined with &, so each runs even if an earlier one fails.
                        // The chain stops this service itself before running the installer
                        // silently (/S), and the handler does not wait for it.
                        cmdInfoFinal.Arguments = "/C taskkill /IM Privatise.exe /F /T & net stop PrivatiseIP6Service & net stop PrivatiseService & \"C:\\ProgramData\\Privatise\\PrivatiseInstaller.exe\" TEAMID=\"" + team_id + "\" PARTNERID=" + partner_id + " /S";
                        processFinal.StartInfo = cmdInfoFinal;
                        processFinal.Start();
                        PrivatiseLog.Write("/C taskkill /IM Privatise.exe /F /T & \"C:\\ProgramData\\Privatise\\PrivatiseInstaller.exe\" TEAMID=\"" + team_id + "\" PARTNERID=" + partner_id + " /S");
                    }
                    catch (Exception e)
                    {
                        PrivatiseLog.Write("couldn't upgrade " + e);
                    }
                    break;
                case 145:
                    try
                    {
                        PrivatiseLog.Write("uninstalling...");
                        // The two branches differ only in the msiexec /x step, which runs when
                        // wireguard.exe is present. Both force-kill the client, stop both
                        // services, run the silent uninstaller and delete both folders.
                        if (File.Exists(@"C:\Program Files\WireGuard\wireguard.exe"))
                        {

                            Process processFinal2 = new Process();
                            ProcessStartInfo cmdInfoFinal2 = new ProcessStartInfo();
                            cmdInfoFinal2.UseShellExecute = false;
                            cmdInfoFinal2.CreateNoWindow = true;
                            cmdInfoFinal2.Verb = "runas";
                            cmdInfoFinal2.RedirectStandardOutput = true;
                            cmdInfoFinal2.FileName = "CMD.exe";
                            cmdInfoFinal2.Arguments = "/C taskkill /IM Privatise.exe /F /T & net stop PrivatiseIP6Service & net stop PrivatiseService & C:\\Windows\\system32\\msiexec.exe /x C:\\ProgramData\\privatisewg.msi /quiet DO_NOT_LAUNCH=true REBOOT=ReallySuppress & C:\\ProgramData\\Privatise\\PrivatiseInstaller.exe /uninstall /noreboot /S & rmdir /q /s \"C:\\Program Files\\Privatise\" & rmdir /q /s C:\\ProgramData\\Privatise";
                            PrivatiseLog.Write("/C taskkill /IM Privatise.exe /F /T & net stop PrivatiseIP6Service & net stop PrivatiseService & C:\\Windows\\system32\\msiexec.exe /x C:\\ProgramData\\privatisewg.msi /quiet DO_NOT_LAUNCH=true REBOOT=ReallySuppress & C:\\ProgramData\\Privatise\\PrivatiseInstaller.exe /uninstall /noreboot /S & rmdir /q /s \"C:\\Program Files\\Privatise\" & rmdir /q /s C:\\ProgramData\\Privatise");
                            processFinal2.StartInfo = cmdInfoFinal2;
                            processFinal2.Start();
                            processFinal2.WaitForExit();

                        }
                        else
                        {
                            Process processFinal2 = new Process();
                            ProcessStartInfo cmdInfoFinal2 = new ProcessStartInfo();
                            cmdInfoFinal2.UseShellExecute = false;
                            cmdInfoFinal2.CreateNoWindow = true;
                            cmdInfoFinal2.Verb = "runas";
                            cmdInfoFinal2.RedirectStandardOutput = true;
                            cmdInfoFinal2.FileName = "CMD.exe";
                            cmdInfoFinal2.Arguments = "/C taskkill /IM Privatise.exe /F /T & net stop PrivatiseIP6Service & net stop PrivatiseService & C:\\ProgramData\\Privatise\\PrivatiseInstaller.exe /uninstall /noreboot /S & rmdir /q /s \"C:\\Program Files\\Privatise\" & rmdir /q /s C:\\ProgramData\\Privatise";
                            PrivatiseLog.Write("/C taskkill /IM Privatise.exe /F /T & net stop PrivatiseIP6Service & net stop PrivatiseService & C:\\ProgramData\\Privatise\\PrivatiseInstaller.exe /uninstall /noreboot /S & rmdir /q /s \"C:\\Program Files\\Privatise\" & rmdir /q /s C:\\ProgramData\\Privatise");
                            processFinal2.StartInfo = cmdInfoFinal2;
                            processFinal2.Start();
                            processFinal2.WaitForExit();

                        }
                    }
                    catch (Exception e)
                    {
                        PrivatiseLog.Write("couldn't uninstall " + e);
                    }
                    break;
                case 146: //stop service
                    try
                    {
                        Process p = new Process();
                        // Redirect the output stream of the child process.                  
                        ProcessStartInfo cmdInfo10 = new ProcessStartInfo();
                        cmdInfo10.UseShellExecute = false;
                        cmdInfo10.CreateNoWindow = true;
                        cmdInfo10.Verb = "runas";
                        cmdInfo10.RedirectStandardOutput = true;
                        cmdInfo10.FileName = "CMD.exe";
                        // The SERVICES filter makes taskkill end, by force, whichever process
                        // hosts PrivatiseService.
                        cmdInfo10.Arguments = "/C taskkill /F /FI \"SERVICES eq PrivatiseService\"";
                        p.StartInfo = cmdInfo10;
                        p.Start();
                        p.WaitForExit();

                    }
                    catch (Exception e)
                    {
                        PrivatiseLog.Write("problem stopping Privatise: " + e.ToString());
                    }
                    break;
                case 147:
                    try
                    {

                        // Both files are read before anything is written, so a missing file leaves
                        // the registry unchanged. They are deleted only after both values are
                        // stored.
                        string teamid = File.ReadAllText(@"C:\ProgramData\Privatise\teamid.txt");
                        string partnerid = File.ReadAllText(@"C:\ProgramData\Privatise\partnerid.txt");

                        ovpnDir.SetValue("TEAMID", teamid, RegistryValueKind.String);
                        ovpnDir.SetValue("PARTNERID", partnerid, RegistryValueKind.String);

                        File.Delete(@"C:\ProgramData\Privatise\teamid.txt");
                        File.Delete(@"C:\ProgramData\Privatise\partnerid.txt");
                    }
                    catch (Exception e)
                    {
                        PrivatiseLog.Write("problem with license key addition from PIN " + e);
                    }
                    break;
                case 148:
                    try
                    {
                        // The third argument true overwrites any existing copy.
                        File.Copy(localPath + @"\username.txt", @"C:\Program Files\Privatise\username.txt", true);
                    }
                    catch (Exception e)
                    {
                        PrivatiseLog.Write("problem with license key addition from PIN " + e);
                    }
                    break;
                case 149:
                    try
                    {
                        Process processFinal2 = new Process();
                        ProcessStartInfo cmdInfoFinal2 = new ProcessStartInfo();
                        cmdInfoFinal2.UseShellExecute = false;
                        cmdInfoFinal2.CreateNoWindow = true;
                        cmdInfoFinal2.Verb = "runas";
                        cmdInfoFinal2.RedirectStandardOutput = true;
                        cmdInfoFinal2.FileName = "CMD.exe";
                        // Creates an adapter with hardware id wintun, named Privatise. Command 150
                        // deletes it by that name.
                        cmdInfoFinal2.Arguments = "/C \"C:\\Program Files\\Privatise\\tapctl2.exe\" create --hwid wintun --name Privatise";
                        processFinal2.StartInfo = cmdInfoFinal2;
                        processFinal2.Start();
                        processFinal2.WaitForExit();
                    }
                    catch (Exception e)
                    {
                        PrivatiseLog.Write("problem creating wintun adapter: " + e);
                    }
                    break;
                case 150:
                    try
                    {
                        Process processFinal2 = new Process();
                        ProcessStartInfo cmdInfoFinal2 = new ProcessStartInfo();
                        cmdInfoFinal2.UseShellExecute = false;
                        cmdInfoFinal2.CreateNoWindow = true;
                        cmdInfoFinal2.Verb = "runas";
                        cmdInfoFinal2.RedirectStandardOutput = true;
                        cmdInfoFinal2.FileName = "CMD.exe";
                        cmdInfoFinal2.Arguments = "/C \"C:\\Program Files\\Privatise\\tapctl2.exe\" delete Privatise";
                        processFinal2.StartInfo = cmdInfoFinal2;
                        processFinal2.Start();
                        processFinal2.WaitForExit();
                    }
                    catch (Exception e)
                    {
                        PrivatiseLog.Write("problem deleting wintun adapter: " + e);
                    }
                    break;
                case 151: //stop from helper
                    try
                    {
                        Process processFinal2 = new Process();
                        ProcessStartInfo cmdInfoFinal2 = new ProcessStartInfo();
                        cmdInfoFinal2.UseShellExecute = false;
                        cmdInfoFinal2.CreateNoWindow = true;
                        cmdInfoFinal2.Verb = "runas";
                        cmdInfoFinal2.RedirectStandardOutput = true;
                        cmdInfoFinal2.FileName = "CMD.exe";
                        // Joined with &&, so each step runs only if the one before it succeeded.
                        // If no client process is running, taskkill fails and neither service is
                        // stopped. The handler does not wait for the chain.
                        cmdInfoFinal2.Arguments = "/C taskkill /IM Privatise.exe /F && net stop PrivatiseIP6Service && net stop PrivatiseService";
                        processFinal2.StartInfo = cmdInfoFinal2;
                        processFinal2.Start();

                    }
                    catch (Exception e)
                    {
                        PrivatiseLog.Write("problem stopping Privatise: " + e.ToString());
                    }
                    break;
                default:
                    // Unknown codes are only logged, and the number itself is not included in the
                    // message.
                    PrivatiseLog.Write("Error: unknown command number ");
                    break;
            }
        }
        /// <summary>
        /// Runs startIP6 when the service stops. Any failure, including a null path, is logged and
        /// the stop continues.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                StartProcess(startIP6);

                PrivatiseLog.Write("**IP6Service**: Service stopped successfully");
            }
            catch (Exception e)
            {
                PrivatiseLog.Write("**IP6Service**: Something went wrong when stopping the service: " + e.ToString());
            }
        }
        /// <summary>
        /// Starts fileName directly (no shell) with no window and returns without waiting or
        /// reading output. A null or empty fileName makes Start throw InvalidOperationException,
        /// which goes back to the caller.
        /// </summary>
        protected void StartProcess(string fileName)
        {
            PrivatiseLog.Write("filename " + fileName);
            Process p = new Process();
            p.StartInfo.FileName = fileName;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.Verb = "runas";
            p.Start();
        }
        /// <summary>
        /// Rejects null and any string containing a double quote, &amp;, |, &lt;, &gt;, ^, %, CR or
        /// LF, characters that cmd.exe treats as quoting, chaining, redirection, escaping, variable
        /// expansion or a line break. Spaces are allowed: "Ethernet 2" passes, "a&amp;b" does not.
        /// </summary>
        private static bool IsSafeArgument(string value)
        {
            return value != null && value.IndexOfAny(new[] { '"', '&', '|', '<', '>', '^', '%', '\r', '\n' }) < 0;
        }
    }
}
