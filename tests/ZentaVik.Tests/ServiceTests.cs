using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Service;
using Xunit;
using ZalbeLio.Components.Log;
using ZalbeLio.Helpers;
using ZentaVik.Communication;
using ZentaVik.Settings;
using ZentaVik.VPNServices;
using ConnectionLostOperation = ZentaVik.VPNServices.ConnectionLostOperation;
using SecureConnectMode = ZentaVik.VPNServices.SecureConnectMode;
using NetHelpers = ZentaVik.VPNServices.Helpers.Helpers;

namespace ZentaVik.Tests
{
    /// <summary>
    /// The service's class used in-process as a client session uses it (under Mono the client
    /// can't open the duplex pipe), driving the openvpn.exe and FirewallHelper.exe stand-ins.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        private const string Interfaces = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\";
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own folder, deleted in
        /// Dispose.
        /// </summary>
        private readonly string _certs = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private readonly Recorder _client = new Recorder();
        /// <summary>
        /// A fresh session per test. ZentaVikService.Vpn is static and shared by all of them.
        /// </summary>
        private readonly ZentaVikService _session = new ZentaVikService();

        /// <summary>
        /// A subscribed client: records each callback.
        /// </summary>
        private sealed class Recorder : IZentaVikComCallback
        {
            /// <summary>
            /// Callbacks arrive on the threads that read openvpn's output, concurrently with the
            /// test's reads.
            /// </summary>
            public readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();
            public readonly ConcurrentQueue<ConnectionStatusChangedEventArgs> Statuses = new ConcurrentQueue<ConnectionStatusChangedEventArgs>();
            public void OnConnectionStatusChanged(ConnectionStatusChangedEventArgs e) { Statuses.Enqueue(e); Calls.Enqueue("status " + e.CurrentConnectionStatus); }
            public void OnDebugDataAvailable(string debugData) => Calls.Enqueue("debug " + debugData);
            public void OnAuthError() => Calls.Enqueue("auth");
            public void OnCertificateMissing() => Calls.Enqueue("certificate");
            public void OnConnectionDropped() => Calls.Enqueue("dropped");
            public void OnTapUpdateRequired(string reason) => Calls.Enqueue("tap " + reason);
            public void OnTlsError() => Calls.Enqueue("tls");
            public void OnMtuError() => Calls.Enqueue("mtu");
            public void OnNetShRouteError() => Calls.Enqueue("netsh");
            public void OnTrafficChanged(TrafficChangeParams e) => Calls.Enqueue($"traffic {e.BytesReceived} {e.BytesSend}");
            public void OnClientUpdateAvailable() => Calls.Enqueue("update");
            public void OnCheckForPlanUpgrade() => Calls.Enqueue("plan");
            public void OnUpdateDi(string newDi) => Calls.Enqueue("di " + newDi);
            public void OnSetCredentials(string username, string password) => Calls.Enqueue("credentials");
        }

        static ServiceTests()
        {
            // The helpers start "netsh" by its bare name: the stand-in is found on PATH.
            Environment.SetEnvironmentVariable("PATH", HelperFunctions.ToolsPath + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        public ServiceTests()
        {
            foreach (var (file, kind) in new[] { ("ca.crt", "CERTIFICATE"), ("alice.crt", "CERTIFICATE"), ("alice.key", "PRIVATE KEY") })
            {
                // The CA and alice files go where both certificate paths in Params point.
                File.WriteAllText(Path.Combine(_certs, file), $"-----BEGIN {kind}-----\nAAAA\n-----END {kind}-----\n");
            }
            // Matches Params' UserName and UserPassword.
            File.WriteAllText(Path.Combine(Constants.OpenVpnBinPath, "openvpn-users.txt"), "alice secret\n");
            _session.SubscribeToEvents(_client);
        }

        public void Dispose()
        {
            // Disconnecting with true also lifts a firewall lock, so a failing test leaves no lock
            // for the next one.
            _session.DisconnectFromVpnServer(true);
            _session.UnSubscribeFromEvents();
            Directory.Delete(_certs, true);
        }

        private VpnServerConnectionParams Params(string connectionString = "--client --dev tun --auth-user-pass") => new VpnServerConnectionParams
        {
            ServerIp = "127.0.0.1", ServerPort = 1194, ServerName = "Local 1", ServerCountry = "Loopland", ApiServerBaseUrl = "http://localhost:8034/api/",
            UserName = "alice", UserPassword = "secret", UserCertificateBasePath = _certs, CaCertificateBasePath = _certs, ConnectionString = connectionString
        };

        /// <summary>
        /// A private field of the static Vpn instance. Killing this process is how the tests make
        /// the connection drop.
        /// </summary>
        private static Process OpenVpnProcess => (Process)typeof(OpenVpn).GetField("_mOpenVpnEx", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ZentaVikService.Vpn);

        /// <summary>
        /// The firewall tool's layers (their kind) and filters (what they do), without their ids.
        /// </summary>
        private static string[] FirewallRules() =>
            FirewallTests.FirewallState().Select(line => string.Join(" ", line.Split(' ').Skip(line.StartsWith("layer ") ? 2 : 3))).ToArray();

        /// <summary>
        /// A prefix match, so "traffic " counts every traffic callback.
        /// </summary>
        private int Count(string call) => _client.Calls.Count(c => c.StartsWith(call));

        private void WaitFor(string call, int count = 1)
        {
            // Polls for at most 200 × 50 ms = 10 s.
            for (var i = 0; i < 200 && Count(call) < count; i++) Thread.Sleep(50);
            // The count must be exact, so an extra callback fails as well.
            Assert.Equal(count, Count(call));
        }

        [Fact]
        public void Host_ListensOnTheClientsPipeUntilStopped()
        {
            var host = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(HelperFunctions.AppPath, "ZentaVikService.exe") + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                Assert.Equal("ZentaVik service listening on net.pipe://localhost/ZentaVik6ServicePipe/CyherGhostPipe", host.StandardOutput.ReadLine());
                Assert.False(host.HasExited);
            }
            finally
            {
                host.Kill();
            }
            // Kill is asynchronous, and the process must actually end within 5 s.
            Assert.True(host.WaitForExit(5000));
        }

        [Fact]
        public void Session_ConnectsBehindTheKillSwitch_DropKeepsTheLock_DisconnectUnlocks()
        {
            const string tap = "TAP-Win-svc";
            // A real interface, so its index can be read and permitted below. The registry key
            // under Interfaces holds its name servers.
            TestTools.IpCommand("tuntap add dev " + tap + " mode tap");
            Registry.LocalMachine.CreateSubKey(Interfaces + tap).Close();
            try
            {
                // --script-security is not on the allow list. It is dropped, not refused.
                var connectionParams = Params("--client --dev tun --auth-user-pass --script-security 2");
                connectionParams.ConnectionLost = ConnectionLostOperation.LockInternet;
                connectionParams.SecureConnect = true;
                connectionParams.SecureConnectMode = SecureConnectMode.UnlockOnlyInterface;
                connectionParams.PortBlocks = new[] { 25, 465 };
                connectionParams.NameServer1 = "127.0.0.53";
                // True means the start was accepted. Connected arrives later as a callback.
                Assert.True(_session.ConnectToVpnServer(connectionParams));
                WaitFor("status Connected");
                WaitFor("traffic ");
                var connected = _client.Statuses.First();
                Assert.Equal(("Local 1", "Loopland", "127.0.0.1"), (connected.ServerName, connected.ServerCountry, connected.ServerIp));
                Assert.Equal(ConnectionStatus.Connected, _session.GetConnectionStatus());
                Assert.True(_session.IsInternetConnectionLocked());
                // Locked with the server's exception and the port blocks; the TAP adapter let through.
                var tapIndex = NetworkInterface.GetAllNetworkInterfaces().Single(a => a.Name == tap).GetIPProperties().GetIPv4Properties().Index;
                // The order is checked too: the IPv4 lock with the server's exception, the IPv6
                // lock, the port blocks as given, then the TAP interface on both families.
                var locked = new[] { "lockV4", "permitV4 127.0.0.1/255.255.255.255", "lockV6", "empty", "blockport 25", "blockport 465", "permitIFV4 " + tapIndex, "permitIFV6 " + tapIndex };
                Assert.Equal(locked, FirewallRules());
                Assert.Equal("127.0.0.53", NetHelpers.GetNsForAdapter(tap));

                // openvpn's lines reached the client and the log; the option off the allow list never reached openvpn.
                Assert.Contains(_client.Calls, c => c.StartsWith("debug ") && c.EndsWith("Initialization Sequence Completed"));
                Assert.Contains("Initialization Sequence Completed", _session.GetConnectionLog());
                Assert.DoesNotContain("script-security", _session.GetConnectionLog());
                var infos = _session.GetLastConnectionInfos();
                // Removing the option leaves its separator, hence the trailing space.
                Assert.Equal(("Local 1", "--client --dev tun --auth-user-pass "), (infos.ServerName, infos.ConnectionString));

                OpenVpnProcess.Kill();
                // LockInternet keeps exactly the rules the connection had.
                WaitFor("dropped");
                Assert.True(_session.IsInternetConnectionLocked());
                Assert.Equal(locked, FirewallRules());

                _session.DisconnectFromVpnServer(true);
                Assert.Equal(ConnectionStatus.NotConnected, _client.Statuses.Last().CurrentConnectionStatus);
                Assert.False(_session.IsInternetConnectionLocked());
                Assert.Empty(FirewallRules());
                // Disconnecting puts the adapter's name servers back to none.
                Assert.Equal(string.Empty, NetHelpers.GetNsForAdapter(tap));
            }
            finally
            {
                TestTools.IpCommand("tuntap del dev " + tap + " mode tap");
                Registry.LocalMachine.DeleteSubKeyTree(Interfaces + tap, false);
            }
        }

        [Fact]
        public void Connect_WithAnInjectedOption_IsRefused()
        {
            // May be null before any connection. Assert.Same then still compares correctly.
            var before = _session.GetLastConnectionInfos().ConnectionString;
            var process = OpenVpnProcess;
            // The newline would start a second option. The whole connection is refused, and the
            // running process and last infos stay as they were.
            Assert.False(_session.ConnectToVpnServer(Params("--client --dev tun\n--up /tmp/x.sh")));
            Assert.Same(process, OpenVpnProcess);
            Assert.Equal(before, _session.GetLastConnectionInfos().ConnectionString);
            Assert.Contains("CONNECTION REFUSED", _session.GetConnectionLog());
        }

        [Theory]
        [InlineData(ConnectionLostOperation.LockInternet, true, 1)]
        [InlineData(ConnectionLostOperation.DoNothing, false, 1)]
        [InlineData(ConnectionLostOperation.Reconnect, false, 2)]
        public void Drop_DoesWhatTheClientSet(ConnectionLostOperation operation, bool guiHandlesDisconnects, int connects)
        {
            var connectionParams = Params();
            connectionParams.GuiHandlesDisconnects = guiHandlesDisconnects;
            Assert.True(_session.ConnectToVpnServer(connectionParams));
            _session.LockInternetConnectionOnConnectionLoose(operation);
            WaitFor("status Connected");

            OpenVpnProcess.Kill();
            WaitFor("dropped");
            // Gives a wrongly started reconnect time to show up in the exact count below.
            if (connects == 1) Thread.Sleep(1000);
            WaitFor("status Connected", connects);
            Assert.False(_session.IsInternetConnectionLocked());
            Assert.Equal(connects == 1 ? ConnectionStatus.NotConnected : ConnectionStatus.Connected, _session.GetConnectionStatus());
        }

        [Fact]
        public void Lock_StaysUntilUnlockedOrADisconnectAsksForIt()
        {
            _session.LockInternetConnection();
            Assert.True(_session.IsInternetConnectionLocked());
            Assert.Equal(new[] { "lockV4", "lockV6" }, FirewallRules());
            // Disconnecting with false keeps the lock and sends no status.
            _session.DisconnectFromVpnServer(false);
            Assert.True(_session.IsInternetConnectionLocked());
            Assert.Equal(new[] { "lockV4", "lockV6" }, FirewallRules());
            Assert.Empty(_client.Statuses);

            // Disconnecting with true unlocks and sends exactly one NotConnected.
            _session.DisconnectFromVpnServer(true);
            Assert.False(_session.IsInternetConnectionLocked());
            Assert.Empty(FirewallRules());
            Assert.Equal(ConnectionStatus.NotConnected, _client.Statuses.Single().CurrentConnectionStatus);

            _session.LockInternetConnection();
            _session.UnlockInternetConnection();
            Assert.False(_session.IsInternetConnectionLocked());
            Assert.Empty(FirewallRules());
        }

        [Fact]
        public void WhiteLists_ArePerIdentifierAndClearedOneAtATime()
        {
            // Kept under an identifier of its own, which ClearConnectionWhiteList(string.Empty)
            // clears.
            _session.WhiteListHostForConnectionLock(new List<string> { "127.0.0.2" });
            _session.AddHostToConnectionWhiteList("api", new List<string> { "127.0.0.3" });
            _session.AddHostToConnectionWhiteList("servers", new List<string> { "127.0.0.4" });
            _session.LockInternetConnection();
            _session.ClearConnectionWhiteList("servers");
            Assert.True(_session.IsInternetConnectionLocked());
            // Lists are merged in the order they were added, with the argument's hosts last.
            // Clearing "servers" kept the others and the lock.
            Assert.Equal(new[] { "127.0.0.2", "127.0.0.3", "127.0.0.5" }, ZentaVikService.LockExceptions(new[] { "127.0.0.5" }));
            _session.ClearConnectionWhiteList(string.Empty);
            _session.ClearConnectionWhiteList("api");
            Assert.Empty(ZentaVikService.LockExceptions(new string[0]));
        }

        [Fact]
        public void NameServers_ChangeAndRevertToWhatWasThere()
        {
            const string adapter = "zv-service-ns";
            using (var key = Registry.LocalMachine.CreateSubKey(Interfaces + adapter))
            {
                key.SetValue("NameServer", "127.0.0.1");
            }
            try
            {
                Assert.True(_session.ChangeNameServerForAdapter(new NameServerChangeParams { AdapterNameToChange = adapter, NameServer1 = "127.0.0.53", NameServer2 = "::1" }));
                Assert.Equal("127.0.0.53,::1", NetHelpers.GetNsForAdapter(adapter));
                // A second change must not replace the remembered original 127.0.0.1.
                _session.ChangeNameServerForAdapter(new NameServerChangeParams { AdapterNameToChange = adapter, NameServer1 = "127.0.0.54" });
                _session.RevertAllNameServerChanges();
                Assert.Equal("127.0.0.1", NetHelpers.GetNsForAdapter(adapter));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(Interfaces + adapter, false);
            }
        }

        [Fact]
        public void TapBindings_FollowTheIpV6Choice()
        {
            var state = Path.Combine(HelperFunctions.ToolsPath, "nvspbind.state");
            // The tool's state file. Deleting it leaves only what these calls write.
            File.Delete(state);
            _session.SetIpV6Status("TAP-Win-svc", true);
            _session.CorrectTapProtocolls();
            // Only the named adapter changes. tap0901 keeps IPv6 enabled.
            Assert.Contains("TAP-Win-svc ms_tcpip6 disabled", File.ReadAllText(state));
            Assert.Contains("tap0901 ms_tcpip6 enabled", File.ReadAllText(state));
        }

        [Fact]
        public void CloseApplication_EndsTheNamedProcesses()
        {
            // A random name, so no other process matches. The copy of sleep runs under this name.
            var name = "zvsleep" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var copy = Path.Combine(Path.GetTempPath(), name);
            File.Copy("/bin/sleep", copy);
            try
            {
                var process = Process.Start(copy, "30");
                // Given with ".exe", it still matches the process without the extension. HasExited
                // right after shows the call waits for the end.
                _session.CloseApplication(name + ".exe");
                Assert.True(process.HasExited);
            }
            finally
            {
                File.Delete(copy);
            }
        }

        [Fact]
        public void DebugLog_TakesTheClientsEntriesAndStartsAnew()
        {
            var entries = new[] { "clicked connect", "clicked disconnect" }.Select(info =>
            {
                var item = new McSerializedItem();
                item.SetItem(new McGuiLogItem { Info = info });
                return item.GetJsonRepresentation();
            }).ToArray();
            _session.AddToDebugLog(entries[0]);
            _session.AddToDebugLog(entries[1]);
            // Entries come back in the order they were added, as the same JSON.
            Assert.Equal(entries, _session.GetLastLogEntries(2));
            Assert.Contains("clicked connect", _session.GetConnectionLog());

            _session.ClearDebugLog();
            Assert.DoesNotContain("clicked connect", _session.GetConnectionLog());
        }

        [Fact]
        public void PlainOperations_DefaultRouteAndUpdate()
        {
            _session.DeactivateDefaultRoute();
            Assert.False(_session.IsDefaultRouteActivated());
            Assert.True(_session.ConnectToVpnServer(Params()));
            WaitFor("status Connected");
            // With the default route off, openvpn's command line has no --redirect-gateway.
            Assert.DoesNotContain("--redirect-gateway", _client.Calls.First(c => c.Contains("OpenVPN stand-in")));
            _session.ActivateDefaultRoute();
            Assert.True(_session.IsDefaultRouteActivated());

            _session.StartClientUpdate(true);
            Assert.True(ServiceSettings.Settings.ClientWasRunningBeforeUpdating);
        }
    }
}
