using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ZalbeLio.Helpers;
using ZentaVik.VPNServices;
using ZentaVik.VPNServices.Components;
using CommandSanitizeHelpers = ZentaVik.VPNServices.OpenVPN.CommandSanitizeHelpers;

namespace ZentaVik.Tests
{
    /// <summary>
    /// The OpenVPN engine drives the openvpn.exe stand-in of its bin folder (out/OpenVPN).
    /// </summary>
    public class OpenVpnTests : IDisposable
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        private const string Password = "s3 \"x\"";
        private static readonly string BinDir = Path.Combine(HelperFunctions.DataPath, "OpenVPN");
        /// <summary>
        /// Each test gets its own certificate folder, which Dispose deletes.
        /// </summary>
        private readonly string _certs = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private readonly ConcurrentQueue<string> _events = new ConcurrentQueue<string>();
        private readonly OpenVpn _vpn = new OpenVpn(BinDir);

        public OpenVpnTests()
        {
            foreach (var (file, kind) in new[] { ("ca.crt", "CERTIFICATE"), ("alice.crt", "CERTIFICATE"), ("alice.key", "PRIVATE KEY") })
            {
                File.WriteAllText(Path.Combine(_certs, file), $"-----BEGIN {kind}-----\nAAAA\n-----END {kind}-----\n");
            }
            File.WriteAllText(Path.Combine(BinDir, "openvpn-users.txt"), "alice " + Password + "\n");
            // Every NotifyEvent is recorded by its event name, so Notices lists them in the order
            // they were raised.
            foreach (var e in typeof(OpenVpn).GetEvents().Where(e => e.EventHandlerType == typeof(OpenVpn.NotifyEvent)))
            {
                e.AddEventHandler(_vpn, new OpenVpn.NotifyEvent(s => _events.Enqueue(e.Name)));
            }
            _vpn.OnDebugDataAvailable += line => _events.Enqueue("debug: " + line);
            _vpn.OnTrafficDataAvailable += (received, sent) => _events.Enqueue($"traffic: {received} {sent}");
        }

        public void Dispose() => Directory.Delete(_certs, true);

        private Task<bool> Connect(string user = "alice", string password = Password, string connectionString = "--client --dev tun --auth-user-pass", ProxyServer proxy = default)
        {
            // The IPv4 route appears twice and an IPv6 route once, to check that duplicates are
            // dropped and IPv6 is skipped.
            var routes = new[] { new IpAddressWithMask("10.1.0.0/16"), new IpAddressWithMask("10.1.0.0/16"), new IpAddressWithMask(IPAddress.IPv6Loopback) };
            return _vpn.ConnectToVpnServer("127.0.0.1", 1194, user, password, _certs, _certs, connectionString, true, routes, proxy);
        }

        private string[] Notices => _events.Where(e => !e.StartsWith("debug: ") && !e.StartsWith("traffic: ")).ToArray();

        private void WaitFor(string notice)
        {
            // This polls up to 200 × 50 ms, that is 10 s.
            for (var i = 0; i < 200 && !_events.Any(e => e.StartsWith(notice)); i++) Thread.Sleep(50);
            Assert.Contains(_events, e => e.StartsWith(notice));
        }

        [Fact]
        public void Connect_ThroughProxyWithRoutes_ReportsTrafficAndDisconnects()
        {
            var proxy = new ProxyServer { ProxyType = ProxyServerType.Http, ProxyAdress = "127.0.0.1", ProxyPort = 3128, ProxyAuth = ProxyAuthType.Basic, ProxyUser = "pu", ProxyPass = "pp" };
            // true means openvpn was started, not that it connected. The wrong-password test gets
            // true as well, and the events tell the outcome.
            Assert.True(Connect(proxy: proxy).Result);
            WaitFor("traffic: ");
            Assert.Equal(ConnectionStatus.Connected, _vpn.ConnectStatus);
            var events = _events.ToList();
            // Traffic is only reported once connected, with the bytes the stand-in really exchanged.
            Assert.True(events.IndexOf("OnConnected") < events.FindIndex(e => e.StartsWith("traffic: ")));
            Assert.Matches(@"^traffic: [1-9]\d* [1-9]\d*$", events.First(e => e.StartsWith("traffic: ")));
            // The duplicate IPv4 exception is routed once, the IPv6 one not at all; the proxy's credentials go in a file.
            var commandLine = events.First(e => e.Contains("OpenVPN stand-in"));
            // The whole command line must appear in exactly this order, ending with the proxy auth
            // file and basic.
            var match = Regex.Match(commandLine, @"--redirect-gateway def1 --client --dev tun --auth-user-pass --route 10\.1\.0\.0 255\.255\.0\.0 net_gateway default --http-proxy 127\.0\.0\.1 3128 (\S+) basic$");
            Assert.True(match.Success, commandLine);
            Assert.Equal(new[] { "pu", "pp" }, File.ReadAllLines(match.Groups[1].Value));

            // openvpn gets its time to quit (here it is ended from outside) before it would be killed.
            var disconnect = _vpn.DisconnectFromVpnServer();
            // The task must still be pending after 1 s, which shows the engine waits for openvpn
            // before killing it.
            Assert.False(disconnect.Wait(1000));
            ((Process)typeof(OpenVpn).GetField("_mOpenVpnEx", Private).GetValue(_vpn)).Kill();
            Assert.True(disconnect.Wait(5000));
            WaitFor("OnDisconnected");
            Assert.Equal(ConnectionStatus.NotConnected, _vpn.ConnectStatus);
            // The proxy credentials file is gone once the disconnect is done.
            Assert.False(File.Exists(match.Groups[1].Value));
        }

        [Fact]
        public void Connect_WrongPassword_RaisesAuthErrorAndOpenVpnExits()
        {
            Assert.True(Connect(password: "wrong").Result);
            WaitFor("OnAuthError");
            var process = (Process)typeof(OpenVpn).GetField("_mOpenVpnEx", Private).GetValue(_vpn);
            Assert.True(process.WaitForExit(10000));
            Assert.DoesNotContain("OnConnected", Notices);
            Assert.Equal(ConnectionStatus.NotConnected, _vpn.ConnectStatus);
        }

        [Fact]
        public void Connect_MissingCertificateOrEmptyConnectionString_StartsNothing()
        {
            // There is no bob certificate in the folder, so nothing starts and only
            // OnCertificateMissing is raised.
            Assert.False(Connect(user: "bob").Result);
            Assert.Equal(new[] { "OnCertificateMissing" }, Notices);
            // An empty connection string also starts nothing, and it raises no further notice.
            Assert.False(Connect(connectionString: "").Result);
            Assert.Equal(new[] { "OnCertificateMissing" }, Notices);
            Assert.Null(typeof(OpenVpn).GetField("_mOpenVpnEx", Private).GetValue(_vpn));
        }

        [Fact]
        public void Exit_WhileConnectingOrConnected_ReportsUnreachableOrDropped()
        {
            // The management port is taken: openvpn can't bind it and exits while connecting.
            var port = (int)typeof(OpenVpn).GetField("_mOpenVpnManagementPort", Private).GetValue(_vpn);
            var taken = new TcpListener(IPAddress.Loopback, port);
            taken.Start();
            try
            {
                Assert.True(Connect().Result);
                WaitFor("OnServerNotReachable");
                // A bind failure raises these three notices first, in this order.
                Assert.Equal(new[] { "OnNeedsReconnect", "OnServerNotReachable", "OnVpnExited" }, Notices.Take(3));
            }
            finally
            {
                taken.Stop();
            }
            // After the bind failure the engine picks another management port, which lets the next
            // connect succeed.
            Assert.NotEqual(port, (int)typeof(OpenVpn).GetField("_mOpenVpnManagementPort", Private).GetValue(_vpn));

            // Once connected, openvpn dying is a dropped connection.
            Assert.True(Connect().Result);
            WaitFor("OnConnected");
            ((Process)typeof(OpenVpn).GetField("_mOpenVpnEx", Private).GetValue(_vpn)).Kill();
            WaitFor("OnConnectionDropped");
            Assert.Equal(ConnectionStatus.NotConnected, _vpn.ConnectStatus);
        }

        [Theory]
        [InlineData("Initialization Sequence Completed With Errors", "OnConnectedWithErrors")]
        [InlineData("Initialization Sequence Completed", "OnConnected")]
        [InlineData("AUTH: Received control message: AUTH_FAILED", "OnAuthError")]
        [InlineData("Cannot load certificate file c.crt", "OnCertificateMissing")]
        [InlineData("There are no TAP-Windows adapters on this system.", "OnTapUpdateRequired")]
        [InlineData("Socket bind failed on local address [AF_INET]127.0.0.1:2000", "OnNeedsReconnect")]
        [InlineData("ERROR: netsh command failed: returned error code 1", "OnNetShError")]
        public void OutputLine_RaisesItsOneEvent(string line, string notice)
        {
            // The event args have no public constructor, so the one taking the line is invoked
            // directly.
            var args = (DataReceivedEventArgs)typeof(DataReceivedEventArgs).GetConstructors(Private)[0].Invoke(new object[] { line });
            // Each known output line must raise exactly one event, and here it is called with a
            // null sender.
            typeof(OpenVpn).GetMethod("m_OpenVPNEx_OutputDataReceived", Private).Invoke(_vpn, new object[] { null, args });
            Assert.Equal(new[] { notice }, Notices);
        }

        [Theory]
        [InlineData(">STATE:1,EXITING,auth-failure,,,,,", new string[0])]
        [InlineData(">STATE:1,CONNECTED,SUCCESS,10.8.0.2,127.0.0.1,1194,,", new string[0])]
        [InlineData(">STATE:1,EXITING,tls-error,,,,,", new[] { "OnConnectionDropped", "OnVpnExited" })]
        public void ManagementState_OnlyExitingOtherThanAuthFailureEndsTheConnection(string line, string[] notices)
        {
            // The engine starts from Connected, so an ending state would show as a drop.
            typeof(OpenVpn).GetField("_mConnectionStatus", Private).SetValue(_vpn, ConnectionStatus.Connected);
            ((Task)typeof(OpenVpn).GetMethod("Management_HandleState", Private).Invoke(_vpn, new object[] { line })).Wait();
            // An auth-failure exit is left to the auth path and CONNECTED raises nothing here. Any
            // other EXITING reason is a drop followed by an exit.
            Assert.Equal(notices, Notices);
        }

        [Theory]
        [InlineData("--client --dev tun --proto udp", false)]
        [InlineData("--client\r\n--up /tmp/x.sh", true)]
        [InlineData("--client --\"Route-Up\" x", true)]
        [InlineData("--client --dev tun\0", true)]
        [InlineData("--client --ca \\\"x", true)]
        public void Sanitize_FlagsInjectedOptions(string connectionString, bool flagged)
        {
            // Line breaks, NUL, quoted option names and escaped quotes are flagged, while a plain
            // option list is not.
            Assert.Equal(flagged, CommandSanitizeHelpers.ContainsCodeInjection(connectionString));
        }

        [Fact]
        public void Sanitize_DropsOptionsOffTheAllowList()
        {
            // An option off the allow list is removed together with its arguments, and the rest
            // keeps its order.
            Assert.Equal("--client --dev tun --proto udp",
                CommandSanitizeHelpers.RemoveNonWhitelistedCommands("--client --dev tun --script-security 2 --up x.sh --proto udp"));
            // A newline separates options like a space and leaves a trailing space. Text before
            // any "--" option is dropped.
            Assert.Equal("--dev tun ", CommandSanitizeHelpers.RemoveNonWhitelistedCommands("--dev tun\n--route-up x"));
            Assert.Equal(string.Empty, CommandSanitizeHelpers.RemoveNonWhitelistedCommands("script-security 2"));
        }
    }
}
