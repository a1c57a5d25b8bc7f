/*
 * Checks the client's portal calls, file writing and tunnel checks by pointing its static settings
 * at a fresh temporary folder and a local Portal, then reading back the files it writes, the
 * statics it sets and the requests the Portal logged. xUnit builds a new instance for each test,
 * so the constructor gives every test its own folder and portal before any client call runs. A
 * test that needs an answer puts JSON under the call's name in Portal.Answers first. A test that
 * leaves the answer out gets a 404 and expects the call to fail or the network to stay untrusted.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BelteVia;
using Xunit;

namespace Privatise.Tests
{
    /// <summary>
    /// The client's logic that touches no WPF type, against a portal on 127.0.0.1. The client keeps
    /// its state in statics, so these tests share one class and run one at a time.
    /// </summary>
    public class ClientTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps each test's folder apart from the others and from earlier runs;
        /// Dispose does not remove it.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "privatise-" + Guid.NewGuid().ToString("N"));
        private readonly Portal portal = new Portal();

        public ClientTests()
        {
            Directory.CreateDirectory(dir);
            // These statics decide where the client writes and whom it calls, so they must be set
            // before any client method runs; the username and device name are what the requests
            // carry.
            HelperFunctions.PrivatiseAppDirectory = dir;
            HelperFunctions.PrivatiseURL = portal.Url;
            HelperFunctions.username = "ann";
            HelperFunctions.devicename = "laptop";
        }

        public void Dispose()
        {
            portal.Dispose();
        }

        private string InDir(string name)
        {
            return Path.Combine(dir, name);
        }

        [Fact]
        public void CheckMfaReadsWhetherThisUserNeedsAPin()
        {
            portal.Answers["check-mfa"] = "{\"require_mfa\": true, \"email_exists\": true, \"email\": \"ann@example.com\"}";

            HelperFunctions.checkMFA();

            Assert.True(HelperFunctions.requireMFA);
            Assert.True(HelperFunctions.emailExists);
            Assert.Equal("ann@example.com", HelperFunctions.pinEmail);
            // Single also proves that checkMFA made exactly one request, and the query must carry
            // the username set in the constructor.
            Assert.Contains("un=ann&key=YOUR_API_KEY", portal.Requests.Single());
        }

        [Fact]
        public void CheckMfaFailsWhenThePortalCannotTell()
        {
            // No check-mfa answer is set, so the portal replies 404 with an empty body, and the
            // call must throw rather than go on.
            Assert.ThrowsAny<Exception>(() => HelperFunctions.checkMFA());
        }

        [Fact]
        public async Task AnAddressInsideATrustedRangeMarksTheNetworkTrusted()
        {
            // Both flags are reset first, because statics carry over from whichever test ran
            // before.
            HelperFunctions.checkTrusted = false;
            OpenVPNController.VpnOn = false;
            portal.Answers["trusted-ips"] = "[{\"startip\": \"203.0.112.250\", \"endip\": \"203.0.113.5\"}]";
            HelperFunctions.checkTrustedIPs();
            Assert.True(HelperFunctions.ipTrustedPresent);

            portal.Answers["current-ip"] = "{\"ip\": \"203.0.113.1\"}";
            CheckNetwork.checkNetworks();
            Assert.True(CheckNetwork.trusted);

            portal.Answers["current-ip"] = "{\"ip\": \"203.0.113.6\"}";
            CheckNetwork.checkNetworks();
            Assert.False(CheckNetwork.trusted);

            // Without an answer the check must still end, untrusted, rather than wait forever.
            portal.Answers.Remove("current-ip");
            Task check = Task.Run(() => CheckNetwork.checkNetworks());
            // WhenAny hands back whichever task ends first, so getting the check back means it
            // ended inside the 30 seconds.
            Assert.Same(check, await Task.WhenAny(check, Task.Delay(30000)));
            Assert.False(CheckNetwork.trusted);
        }

        [Fact]
        public void AddDeviceWritesTheUsernameFileThatIsReadBack()
        {
            portal.Answers["add-device"] = "{\"username\": \"u-1234\", \"devicename\": \"d-5678\"}";

            // Clearing both names before reading them back proves that they came from username.txt
            // and not from what AddDevice left in memory.
            HelperFunctions.AddDevice("team7", "partner9");
            HelperFunctions.username = null;
            HelperFunctions.devicename = null;
            HelperFunctions.getUsernameAndDevicename();

            // The team and partner IDs go into the query in that order.
            Assert.Contains("team_id=team7&partner_id=partner9", portal.Requests.Single());
            Assert.Equal(new[] { "u-1234", "d-5678" }, File.ReadAllLines(InDir("username.txt")));
            Assert.Equal("u-1234", HelperFunctions.username);
            Assert.Equal("d-5678", HelperFunctions.devicename);
        }

        [Fact]
        public void AddDeviceFailsWhenThePortalRefuses()
        {
            Assert.ThrowsAny<Exception>(() => HelperFunctions.AddDevice("team7", "partner9"));
            // With no add-device answer the portal gives 404, and a refused request must not leave
            // a username file behind.
            Assert.False(File.Exists(InDir("username.txt")));
        }

        [Fact]
        public void GetCertsWritesTheDevicesCertificateFiles()
        {
            portal.Answers["get-certs"] = "{\"ca\": \"CA\", \"cert\": \"CERT\", \"key\": \"KEY\"}";

            // Each field of the answer becomes one file's whole content, with nothing added.
            HelperFunctions.getCerts();

            Assert.Equal("CA", File.ReadAllText(InDir("ca.crt")));
            Assert.Equal("CERT", File.ReadAllText(InDir("client.crt")));
            Assert.Equal("KEY", File.ReadAllText(InDir("client.key")));
            Assert.True(HelperFunctions.certsComplete);
        }

        [Fact]
        public void TheAcceptedPublicKeyGoesIntoTheWireGuardTunnel()
        {
            // Both key files end in CRLF; the exact config lines below show that the private key
            // goes in without it.
            File.WriteAllText(InDir("wireguard_public.key"), "pub+key/=\r\n");
            File.WriteAllText(InDir("wireguard_private.key"), "private=\r\n");
            portal.Answers["add-public-key"] = "{\"success\": true}";
            HelperFunctions.wireguardKeysReady = false;

            HelperFunctions.addPublicToServer();

            Assert.True(HelperFunctions.wireguardKeysReady);
            // The public key is URL-encoded in the query: + becomes %2B, / becomes %2F and =
            // becomes %3D.
            Assert.Contains("public_key=pub%2Bkey%2F%3D", portal.Requests.Single());

            HelperFunctions.staticIP = "10.7.0.5/32";
            HelperFunctions.wireguardServerPublicKey = "server=";
            // These statics and the DNS list feed writeNewWireguardConf: staticIP becomes Address,
            // the server key becomes PublicKey, and the best server's IP becomes Endpoint with
            // port 51820 appended.
            ServerList.bestServer = new ServerList { ip = "203.0.113.7" };
            HelperFunctions.checkDNS("198.51.100.1, 198.51.100.2");
            HelperFunctions.writeNewWireguardConf();

            Assert.Equal(new[]
            {
                "[Interface]",
                "PrivateKey = private=",
                "Address = 10.7.0.5/32",
                "DNS = 198.51.100.1, 198.51.100.2",
                "",
                "[Peer]",
                "PublicKey = server=",
                "Endpoint = 203.0.113.7:51820",
                "AllowedIPs = 0.0.0.0/0",
            }, File.ReadAllLines(InDir("wireguard.conf")));
            // The endpoint IP is also kept in ROCIP.
            Assert.Equal("203.0.113.7", HelperFunctions.ROCIP);
        }

        [Fact]
        public void APublicKeyThePortalRefusesIsNotReady()
        {
            File.WriteAllText(InDir("wireguard_public.key"), "pub");
            // Only a public key file is written here, and an answer with success false must leave
            // wireguardKeysReady false.
            portal.Answers["add-public-key"] = "{\"success\": false}";
            HelperFunctions.wireguardKeysReady = false;

            HelperFunctions.addPublicToServer();

            Assert.False(HelperFunctions.wireguardKeysReady);
        }

        [Fact]
        public void CheckDnsWritesWhatTheServiceReads()
        {
            HelperFunctions.dnsEnabled = "true";
            // A comma-separated list is split across dns.txt and dns2.txt, and dnsEnabled is
            // written as it was given.
            HelperFunctions.checkDNS("198.51.100.1,198.51.100.2");
            Assert.Equal("198.51.100.1", File.ReadAllText(InDir("dns.txt")));
            Assert.Equal("198.51.100.2", File.ReadAllText(InDir("dns2.txt")));
            Assert.Equal("true", File.ReadAllText(InDir("dnsEnabled.txt")));

            HelperFunctions.dnsEnabled = "false";
            // A single address must also remove the dns2.txt that the previous call left.
            HelperFunctions.checkDNS("198.51.100.3");
            Assert.Equal("198.51.100.3", File.ReadAllText(InDir("dns.txt")));
            Assert.False(File.Exists(InDir("dns2.txt")));
            Assert.Equal("false", File.ReadAllText(InDir("dnsEnabled.txt")));
        }

        [Fact]
        public void IsTextFileEmptyIgnoresWhiteSpace()
        {
            // Spaces, tabs and line breaks alone count as empty, but text between blank lines does
            // not.
            File.WriteAllText(InDir("empty.txt"), " \r\n\t");
            File.WriteAllText(InDir("full.txt"), "\r\nann\r\n");

            Assert.True(HelperFunctions.IsTextFileEmpty(InDir("empty.txt")));
            Assert.False(HelperFunctions.IsTextFileEmpty(InDir("full.txt")));
        }

        [Fact]
        public void TheOpenVpnLogTellsWhetherTheTunnelIsUp()
        {
            File.WriteAllText(InDir("client.log"), "Initialization Sequence Completed\n");
            // A closing line written after the success line turns the answer to false, and a
            // missing log gives false rather than an error.
            Assert.True(CheckVPN.checkVPNWithLogs());

            File.AppendAllText(InDir("client.log"), "Closing TUN/TAP interface\n");
            Assert.False(CheckVPN.checkVPNWithLogs());

            File.Delete(InDir("client.log"));
            Assert.False(CheckVPN.checkVPNWithLogs());
        }

        [Fact]
        public void CopyOverALongerFileLeavesOnlyTheNewContent()
        {
            // A 3 MiB output is overwritten by 1 MiB plus 100 bytes of cycling byte values, so any
            // tail of the old file left behind would fail the comparison.
            File.WriteAllText(InDir("old.ovpn"), new string('x', 3 * 1024 * 1024));
            byte[] input = Enumerable.Range(0, 1024 * 1024 + 100).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(InDir("new.ovpn"), input);

            MoveFiles.Copy(InDir("new.ovpn"), InDir("old.ovpn"));

            Assert.Equal(input, File.ReadAllBytes(InDir("old.ovpn")));

            // A missing input is an error that leaves the output as it was.
            Assert.Throws<FileNotFoundException>(() => MoveFiles.Copy(InDir("missing.ovpn"), InDir("old.ovpn")));
            // A failed copy must not create its missing input either.
            Assert.False(File.Exists(InDir("missing.ovpn")));
            Assert.Equal(input, File.ReadAllBytes(InDir("old.ovpn")));
        }

        [Fact]
        public void TelnetConnectionSendsALineAndReadsTheReply()
        {
            // Port 0 lets the system pick a free port; the thread plays the OpenVPN management
            // side, reading one line and sending a state reply that ends in END.
            TcpListener management = new TcpListener(IPAddress.Loopback, 0);
            management.Start();
            string received = null;
            Thread server = new Thread(() =>
            {
                using (TcpClient openvpn = management.AcceptTcpClient())
                {
                    StreamReader reader = new StreamReader(openvpn.GetStream());
                    received = reader.ReadLine();
                    byte[] reply = Encoding.ASCII.GetBytes("1700000000,CONNECTED,SUCCESS,10.8.0.6,203.0.113.7\r\nEND\r\n");
                    openvpn.GetStream().Write(reply, 0, reply.Length);
                    // Holding the connection open for a second after the reply keeps the close
                    // from racing the client's read.
                    Thread.Sleep(1000);
                }
            });
            server.Start();

            TelnetConnection client = new TelnetConnection("127.0.0.1", ((IPEndPoint)management.LocalEndpoint).Port);
            client.WriteLine("state");
            string state = client.Read();

            // The thread is joined before the assertions because received is written on the server
            // thread.
            server.Join();
            management.Stop();
            Assert.Equal("state", received);
            // Read returns the reply raw, with its CRLFs included.
            Assert.Equal("1700000000,CONNECTED,SUCCESS,10.8.0.6,203.0.113.7\r\nEND\r\n", state);
        }
    }
}
