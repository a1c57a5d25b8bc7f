/*
 * Creates Service1 directly and calls its protected OnStart and OnCustomCommand by reflection. It
 * then looks for what each command leaves behind: the output files of the stop and start scripts,
 * registry values under the OpenVPN and Run keys, files in the test folder, or the command line
 * that a CMD.exe on the PATH received. Each test gets its own temporary folder, which OnStart
 * receives twice as its last two arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using IP6Controller;
using Microsoft.Win32;
using Xunit;

namespace Privatise.Tests
{
    /// <summary>
    /// Drives Service1 as the service host does: OnStart with the client's four arguments, then
    /// custom commands. The OpenVPN and Run keys exist before Service1 first loads, as after an
    /// install, because the service opens them once when its type is loaded.
    /// </summary>
    public class ServiceTests
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "ip6service-" + Guid.NewGuid().ToString("N"));
        private readonly RegistryKey ovpnKey;
        private readonly RegistryKey runKey;

        public ServiceTests()
        {
            Directory.CreateDirectory(dir);
            // The 64-bit view of HKLM is opened, and both keys are created if they are absent, as
            // an install would do.
            RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            ovpnKey = machine.CreateSubKey(@"SOFTWARE\OpenVPN");
            runKey = machine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
            // A CMD.exe that takes a second, then writes the command line it was given.
            File.WriteAllText(Path.Combine(dir, "CMD.exe"), "#!/bin/sh\nsleep 1\necho \"$*\" > '" + Path.Combine(dir, "cmd.out") + "'\n");
            // chmod makes the script executable so that the PATH lookup can run it.
            Process.Start("chmod", "+x '" + Path.Combine(dir, "CMD.exe") + "'").WaitForExit();
        }

        /// <summary>Runs the service's call with this test's CMD.exe first on the PATH.</summary>
        private string Cmd(Action call)
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            // PATH is shared by the whole process, so the lock stops two tests from swapping it at
            // once, and finally restores it even when the call throws.
            lock (typeof(ServiceTests))
            {
                Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
                try
                {
                    call();
                }
                finally
                {
                    Environment.SetEnvironmentVariable("PATH", path);
                }
            }
            string output = Path.Combine(dir, "cmd.out");
            // The file is read as soon as the call returns, and CMD.exe sleeps a second before it
            // writes, so a result here means the call waited for it, while null means it never
            // ran.
            return File.Exists(output) ? File.ReadAllText(output).Trim() : null;
        }

        private static void Invoke(Service1 service, string method, object argument)
        {
            // The argument is wrapped in a one-element array so that a string[] reaches OnStart as
            // its single parameter, rather than being spread as the argument list.
            typeof(Service1).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, new[] { argument });
        }

        private Service1 Started()
        {
            Service1 service = new Service1();
            // The order matters: the stop script comes first, then the start script, then this
            // folder twice.
            Invoke(service, "OnStart", new[] { Script("stop"), Script("start"), dir, dir });
            return service;
        }

        private string Script(string name)
        {
            string path = Path.Combine(dir, name + ".sh");
            // Each script writes its own name to NAME.out, so the presence of that file proves
            // which script ran.
            File.WriteAllText(path, "#!/bin/sh\necho " + name + " > '" + Path.Combine(dir, name + ".out") + "'\n");
            Process.Start("chmod", "+x '" + path + "'").WaitForExit();
            return path;
        }

        private static bool WaitFor(string path)
        {
            // Polls every 100 ms for up to 100 tries, which is about 10 seconds.
            for (int i = 0; i < 100 && !File.Exists(path); i++)
            {
                Thread.Sleep(100);
            }
            return File.Exists(path);
        }

        [Fact]
        public void Commands130And131RunTheStopAndStartScriptsGivenToOnStart()
        {
            Service1 service = Started();

            Invoke(service, "OnCustomCommand", 130);
            Assert.True(WaitFor(Path.Combine(dir, "stop.out")));
            // Command 130 must run only the stop script.
            Assert.False(File.Exists(Path.Combine(dir, "start.out")));

            Invoke(service, "OnCustomCommand", 131);
            Assert.True(WaitFor(Path.Combine(dir, "start.out")));
        }

        [Fact]
        public void StartingWithoutScriptsEndsTheOldClientBeforeItStartsTheNew()
        {
            // The client is started as soon as OnStart has run the taskkill, so that must be over.
            Assert.Equal("/C taskkill /IM Privatise.exe /F /T", Cmd(() => Invoke(new Service1(), "OnStart", new string[0])));
        }

        [Fact]
        public void Command146EndsTheTunnelService()
        {
            Assert.Equal("/C taskkill /F /FI SERVICES eq PrivatiseService", Cmd(() => Invoke(Started(), "OnCustomCommand", 146)));
        }

        [Fact]
        public void Command129PointsOpenVpnAtTheDataFolder()
        {
            Invoke(Started(), "OnCustomCommand", 129);

            // Command 129 writes the folder into config_dir and log_dir, and a Windows-style path
            // to openvpn.exe into exe_path.
            Assert.Equal(dir, ovpnKey.GetValue("config_dir"));
            Assert.Equal(dir, ovpnKey.GetValue("log_dir"));
            Assert.Equal(dir + @"\openvpn.exe", ovpnKey.GetValue("exe_path"));
        }

        [Fact]
        public void Command133WritesTheRegistryUsernameButNotTheDefault()
        {
            Service1 service = Started();
            string newUser = Path.Combine(dir, "newuser.txt");

            // The value DefaultUsername must write no newuser.txt, while alice is written as the
            // file's whole content.
            ovpnKey.SetValue("username", "DefaultUsername");
            Invoke(service, "OnCustomCommand", 133);
            Assert.False(File.Exists(newUser));

            ovpnKey.SetValue("username", "alice");
            Invoke(service, "OnCustomCommand", 133);
            Assert.Equal("alice", File.ReadAllText(newUser));
        }

        [Fact]
        public void Commands141And142AddAndRemoveTheClientFromWindowsStart()
        {
            Service1 service = Started();

            Invoke(service, "OnCustomCommand", 141);
            // Command 141 adds a Run value named Privatise that points at the client's install
            // path, and command 142 deletes it.
            Assert.Equal(@"C:\Program Files\Privatise\Privatise.exe", runKey.GetValue("Privatise"));

            Invoke(service, "OnCustomCommand", 142);
            Assert.Null(runKey.GetValue("Privatise"));
        }

        [Fact]
        public void Command132WritesThisMachinesGatewayThatIsNotTheTunnels()
        {
            Invoke(Started(), "OnCustomCommand", 132);

            string gateway = File.ReadAllText(Path.Combine(dir, "gateway.txt"));
            Assert.Equal(System.Net.Sockets.AddressFamily.InterNetwork, IPAddress.Parse(gateway).AddressFamily);
            Assert.NotEqual("10.8.0.1", gateway);
            Assert.NotEqual("10.9.0.1", gateway);
        }
    }
}
