using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using Xunit;
using ZalbeLio.Helpers;
using ZentaVik.Communication;
using ZentaVik.RESTCommunicator.Classes;
using ZentaVik.Settings;
using ZentaVik.Settings.Helpers;
using ZentaVik.VPNServices;

namespace ZentaVik.Tests
{
    /// <summary>
    /// Starts the stand-ins: the servers' responder (near answers on 127.0.0.1 and ::1 after 70 ms,
    /// far only on 127.0.0.1 after 400 ms, IKE on 127.0.0.1:500) and the API, which knows far's
    /// configurations. Gives the machine an IPv6 address of its own (a veth pair with a
    /// documentation address), so the testers probe IPv6 first.
    /// </summary>
    public sealed class ServerStandIns : IDisposable
    {
        /// <summary>
        /// Killed in Dispose. A process started before a failing one is kept here too.
        /// </summary>
        private readonly List<Process> _processes = new List<Process>();
        public const string Api = "http://127.0.0.1:47080";

        public ServerStandIns()
        {
            // The testers block pool threads while they wait for a probe; with as few threads as
            // this machine's cores, the probes' replies would wait for new threads.
            ThreadPool.SetMinThreads(32, 32);
            // nodad makes the address usable at once, so the first probe does not wait for
            // duplicate detection. Deleting zv-v6 in Dispose also removes its peer.
            Array.ForEach(new[] { "link add zv-v6 type veth peer name zv-v6p", "link set zv-v6 up", "link set zv-v6p up", "-6 addr add 2001:db8::5/64 dev zv-v6 nodad" },
                TestTools.IpCommand);
            var data = Path.Combine(HelperFunctions.AppPath, "test-servers.json");
            // Far's only configuration (port 47294, empty range) comes from this file through the
            // API, since Far itself has none.
            File.WriteAllText(data, "[{\"Name\":\"far\",\"Ip\":\"127.0.0.1\",\"Configurations\":[{\"Type\":\"openvpn\",\"Port\":47294,\"PortRange\":\"\"}]}]");
            // Each entry is protocol/address/port/delay in ms. 47294 answers only on IPv4, and
            // nothing listens on 47394 or 47395.
            Start("ServerResponder.exe", "udp/127.0.0.1/47194/70 udp/::1/47194/70 tcp/127.0.0.1/47443/70 tcp/::1/47443/70 " +
                                         "udp/127.0.0.1/47294/400 udp/127.0.0.1/500/70");
            Start("ServerApi.exe", Api + "/ \"" + data + "\"");
        }

        private void Start(string exe, string arguments)
        {
            // Redirecting standard output requires UseShellExecute to be false. The path is quoted
            // in case it contains spaces.
            var process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(HelperFunctions.AppPath, exe) + "\" " + arguments)
                { UseShellExecute = false, RedirectStandardOutput = true });
            _processes.Add(process);
            // Blocks until the process can answer, so the first probe cannot time out while it is
            // still starting.
            Assert.Equal("ready", process.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            _processes.ForEach(p => p.Kill());
            TestTools.IpCommand("link del zv-v6");
        }
    }

    /// <summary>
    /// Takes the service's place behind an EventSender (under Mono it can't reach the service):
    /// records the calls that reach the service.
    /// </summary>
    public class ServiceRecorder : RealProxy
    {
        /// <summary>
        /// Guarded by a lock in Invoke, because the testers may call the service from several
        /// threads.
        /// </summary>
        public readonly List<string> Calls = new List<string>();
        public readonly EventSender Sender = new EventSender();

        public ServiceRecorder() : base(typeof(IZentaVikCom))
        {
            // Every call the EventSender makes on the service lands in Invoke. If the private
            // field is renamed, GetField returns null and this throws.
            typeof(EventSender).GetField("_mProxy", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Sender, GetTransparentProxy());
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            lock (Calls)
                Calls.Add(call.MethodName + " " + string.Join(" ", call.Args.Select(a => a is IEnumerable<string> l ? string.Join(" ", l) : a)));
            // Every call gets a null return value and no out arguments.
            return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
        }
    }

    /// <summary>
    /// Runs alone, after the other tests: the settings singleton's registry load and the debug log's
    /// one shared item must not meet other tests' registry changes and Info calls.
    /// </summary>
    [CollectionDefinition("DebugLogHelper", DisableParallelization = true)]
    public class DebugLogHelperCollection
    {
    }

    /// <summary>
    /// Server testing: the server testers pick the fastest reachable server on this machine.
    /// </summary>
    [Collection("DebugLogHelper")]
    public class ServerTestingTests : IClassFixture<ServerStandIns>
    {
        private static CgApiConfiguration Config(string type, int port, string range = "") =>
            new CgApiConfiguration { Type = type, Port = port, PortRange = range };

        /// <summary>
        /// A new instance on each read, so one test filling in or changing a server leaves the
        /// others untouched.
        /// </summary>
        private static CgApiServer Near => new CgApiServer
        {
            Name = "near", Ip = "127.0.0.1", IpV6 = "::1",
            Configurations = new[] { Config("openvpn", 47194), Config("openvpn_tcp", 47443) }
        };

        private static CgApiServer Far => new CgApiServer { Name = "far", Ip = "127.0.0.1", IpV6 = "::1" };

        /// <summary>
        /// Only the range contains a port that answers (47294). The spaces and the duplicate check
        /// that each port is probed once.
        /// </summary>
        private static CgApiServer Silent => new CgApiServer
        {
            Name = "silent", Ip = "127.0.0.1",
            Configurations = new[] { Config("openvpn", 47394, "47394, 47294,47294") }
        };

        /// <summary>
        /// The settings are a shared singleton, so each test sets every value the testers read.
        /// </summary>
        private static void Use(bool preferTcp, bool randomPort)
        {
            SettingsHolder.Settings.PreferTcp = preferTcp;
            SettingsHolder.Settings.RandomPort = randomPort;
            SettingsHolder.Settings.Proxy_Type = ProxyServerType.None;
            SettingsHolder.Settings.LoginServer = ServerStandIns.Api;
        }

        [Fact]
        public void FastestOpenVpnServerIsPickedAfterWhitelistingAndTheListIsOrderedByPing()
        {
            Use(false, false);
            var servers = new List<CgApiServer> { Silent, Far, Near };
            var service = new ServiceRecorder();

            var fastest = ServerHelpers.GetFastestServer(servers, VpnType.OpenVPN, service.Sender).Result;

            // Whitelisting comes before any probe, in list order with duplicates kept. Silent has
            // no IPv6 address, so it adds one address where the others add two.
            Assert.Equal("WhiteListHostForConnectionLock 127.0.0.1 127.0.0.1 ::1 127.0.0.1 ::1", service.Calls[0]);
            Assert.Equal(("near", "::1", 47194, VpnConnectionType.OpenVPN), (fastest.Server.Name, fastest.Ip, fastest.Port, fastest.VpnType));
            // Near's replies are held 70 ms. The range allows for timer coarseness below that and
            // a loaded machine above it.
            Assert.InRange(fastest.Ping, 60, 3000);
            Assert.Contains(service.Calls, c => c.StartsWith("AddToDebugLog") && c.Contains("TESTING SERVER near (::1) ON PORT 47194 WITH PING"));

            // Far's configurations come from the API; its IPv6 address is silent, so IPv4 answers.
            var list = ServerHelpers.GetReachableServerList(servers, VpnConnectionType.OpenVPN, null).Result.AllReachableServer.ToList();
            // Silent gives an entry with no server, no address and port -1. Its ping of 9999 sorts
            // it last.
            Assert.Equal(new[] { "near ::1 47194", "far 127.0.0.1 47294", "  -1" }, list.Select(r => $"{r.Server?.Name} {r.Ip} {r.Port}"));
            Assert.Equal(9999, list[2].Ping);
            // The API's configurations are written into the passed server object itself.
            Assert.Equal(47294, servers[1].Configurations.Single().Port);
        }

        [Fact]
        public void PreferTcpTakesTcpAndFallsBackToUdp()
        {
            Use(true, false);
            // The UDP port belongs to near's listener, so only the TCP configuration fails.
            var tcpDown = new CgApiServer { Name = "tcpdown", Ip = "127.0.0.1", Configurations = new[] { Config("openvpn_tcp", 47395), Config("openvpn", 47194) } };

            var list = ServerHelpers.GetReachableServerList(new List<CgApiServer> { Near, Far, tcpDown }, VpnConnectionType.OpenVPN, null).Result.AllReachableServer;

            // near over TCP; far has no TCP configuration; tcpdown's TCP port is silent.
            Assert.Equal(new[] { "far openvpn 47294", "near openvpn_tcp 47443", "tcpdown openvpn 47194" },
                list.Select(r => $"{r.Server.Name} {r.Configuration.Type} {r.Port}").OrderBy(s => s));
        }

        [Fact]
        public void RandomPortProbesEachRangePortOnceAndAnUnreachableServerGivesNoPort()
        {
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            // The testers' lines reach this writer through Trace. The listener collection is
            // global, so it is removed in finally.
            Trace.Listeners.Add(listener);
            try
            {
                Use(false, true);
                // With RandomPort, the range is probed. 47294 answers after 400 ms, and 47394
                // times out.
                var result = ServerHelpers.GetFastestServer(Silent, VpnType.OpenVPN, null).Result;
                Assert.Equal((47294, "silent"), (result.Port, result.Server.Name));
                Assert.Single(log.ToString().Split('\n'), l => l.Contains("TESTING SERVER silent (127.0.0.1) ON PORT 47294"));
                Assert.Single(log.ToString().Split('\n'), l => l.Contains("TESTING SERVER silent (127.0.0.1) ON PORT 47394 TIMEOUTED"));

                Use(false, false);
                // Without RandomPort, only Port 47394 is probed, and the result is port -1, ping
                // 9999 and no server.
                result = ServerHelpers.GetFastestServer(Silent, VpnType.OpenVPN, null).Result;
                Assert.Equal((-1, 9999L, null), (result.Port, result.Ping, result.Server));
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
        }

        [Fact]
        public void IkeServersAreTestedOverIPv6ThenIPv4WithTheirConfiguration()
        {
            var server = new CgApiServer
            {
                Name = "ike", Ip = "127.0.0.1", IpV6 = "::1",
                Configurations = new[] { Config("openvpn", 1194), Config("L2TP", 1701), Config("IPSec", 500) }
            };

            // ::1 is not served on port 500, so IPv4 answers.
            var ikev2 = ServerHelpers.GetFastestServer(server, VpnType.IKEv2, null).Result;
            var l2tp = ServerHelpers.GetReachableServerList(new List<CgApiServer> { server }, VpnConnectionType.L2TP, null).Result.FastestServer;

            Assert.Equal(("127.0.0.1", 500, "IPSec", VpnConnectionType.IKEv2), (ikev2.Ip, ikev2.Port, ikev2.Configuration.Type, ikev2.VpnType));
            // L2TP is probed on the IKE port 500, not on its configured 1701.
            Assert.Equal(("127.0.0.1", 500, "L2TP", VpnConnectionType.L2TP), (l2tp.Ip, l2tp.Port, l2tp.Configuration.Type, l2tp.VpnType));
        }

        [Fact]
        public void WithoutIPv6BeyondLoopbackOnlyIPv4IsProbed()
        {
            // A network namespace of its own has only loopback, whose ::1 answers first.
            var script = Path.Combine(Path.GetTempPath(), "zv-ipv4-only.sh");
            // The fixture's listeners live in the root namespace and are invisible here. ::1
            // answers after 10 ms, well before IPv4's 70 ms, so any IPv6 probe would win. "read"
            // waits for the ready line. csharp makes the call inside the namespace, and kill ends
            // the listener.
            File.WriteAllText(script, "ip link set lo up\n" +
                "coproc R { exec mono ServerResponder.exe udp/127.0.0.1/47594/70 udp/::1/47594/10; }\n" +
                "read -u ${R[0]} ready\n" +
                "csharp -r:ZentaVik.Core.dll -e 'ZentaVik.Settings.SettingsHolder.Settings.PreferTcp = false; ZentaVik.Settings.SettingsHolder.Settings.RandomPort = false;\n" +
                "print(ZentaVik.Settings.Helpers.ServerHelpers.GetFastestServer(new ZentaVik.RESTCommunicator.Classes.CgApiServer { Name = \"v4\", Ip = \"127.0.0.1\", IpV6 = \"::1\",\n" +
                "Configurations = new[] { new ZentaVik.RESTCommunicator.Classes.CgApiConfiguration { Type = \"openvpn\", Port = 47594, PortRange = \"\" } } }, ZentaVik.VPNServices.VpnType.OpenVPN, null).Result.Ip);'\n" +
                "kill $R_PID\n");

            // The working directory lets the script's bare file names resolve.
            var output = HelperFunctions.ExecuteProcessAndGetResult(new ProcessStartInfo("unshare", "-n bash " + script) { WorkingDirectory = HelperFunctions.AppPath });

            File.Delete(script);
            Assert.Equal("127.0.0.1", output.Trim());
        }

        [Fact]
        public void WhiteListServersSendsEveryAddressOnlyWhenThereAreAny()
        {
            var service = new ServiceRecorder();
            // A server without addresses adds nothing to the call.
            ServerHelpers.WhiteListServers(new CgApiServerList { Items = { Near, new CgApiServer { Name = "none" } } }, service.Sender);
            // A list without any address sends no call at all.
            ServerHelpers.WhiteListServers(new CgApiServerList { Items = { new CgApiServer { Name = "none" } } }, service.Sender);
            // A null sender must not throw.
            ServerHelpers.WhiteListServers(new[] { Far }, null);

            // Near's two addresses, sent in a single call.
            Assert.Equal(new[] { "WhiteListHostForConnectionLock 127.0.0.1 ::1" }, service.Calls);
        }
    }
}
