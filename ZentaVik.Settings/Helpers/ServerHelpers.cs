/*
 * Probes a list of VPN servers to find the reachable ones and the quickest. GetFastestServer first
 * sends every server address to the event sender's connection-lock whitelist.
 * GetReachableServerList then starts one tester per server, chosen by connection type, through a
 * task factory on a limited-concurrency scheduler built with 2. All testers share one
 * FastestServerWithList and one TaskCompletionSource. When every probe has ended, the reachable
 * list is sorted by ping and its first entry becomes the fastest if no tester set one. When the
 * requested type is OpenVPN and no usable result comes back, the probe runs once more with the
 * OpenVPN connection type.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZentaVik.Communication;
using ZentaVik.RESTCommunicator.Classes;
using ZentaVik.Settings.ServerTester;
using ZentaVik.Settings.Settings;
using ZentaVik.VPNServices;
using ZalbeLio;
using ZalbeLio.Helpers;

namespace ZentaVik.Settings.Helpers
{
    /// <summary>
    /// Result for one probed server; Ping orders the reachable list, and GetFastestServer treats
    /// 9999 or more as no usable result.
    /// </summary>
    public class ServerTestResult
    {
        public VpnConnectionType VpnType;
        public CgApiConfiguration Configuration;
        public string Ip;
        public long Ping;
        public int Port;
        public CgApiServer Server;
    }

    /// <summary>
    /// Filled concurrently by the testers of one run; AllReachableServer is replaced by a sorted
    /// copy once they all finish.
    /// </summary>
    public class FastestServerWithList
    {
        public ServerTestResult FastestServer;
        public LinkedList<ServerTestResult> AllReachableServer = new LinkedList<ServerTestResult>();
    }


    public static class ServerHelpers
    {
        /// <summary>
        /// Takes IPv4 and IPv6 addresses and skips null or empty ones; servers with one and with
        /// both give three entries. The sender is not called for an empty list or a null sender.
        /// </summary>
        public static void WhiteListServers(CgApiServerList cgApiServerList, EventSender zentaVikCom)
        {
            var ipList = new List<string>();
            foreach (var cgApiServer in cgApiServerList.Items)
            {
                if (!string.IsNullOrEmpty(cgApiServer.Ip))
                    ipList.Add(cgApiServer.Ip);
                if (!string.IsNullOrEmpty(cgApiServer.IpV6))
                    ipList.Add(cgApiServer.IpV6);
            }
            if (ipList.Count > 0)
                zentaVikCom?.WhiteListHostForConnectionLock(ipList);
        }

        /// <summary>
        /// Same collection rules as the CgApiServerList overload, for any sequence of servers.
        /// </summary>
        public static void WhiteListServers(IEnumerable<CgApiServer> cgApiServerList, EventSender zentaVikCom)
        {
            var ipList = new List<string>();
            foreach (var cgApiServer in cgApiServerList)
            {
                if (!string.IsNullOrEmpty(cgApiServer.Ip))
                    ipList.Add(cgApiServer.Ip);
                if (!string.IsNullOrEmpty(cgApiServer.IpV6))
                    ipList.Add(cgApiServer.IpV6);
            }
            if (ipList.Count > 0)
                zentaVikCom?.WhiteListHostForConnectionLock(ipList);
        }

        public static Task<FastestServerWithList> GetReachableServerList(List<CgApiServer> cgApiServerList, VpnConnectionType serverType, EventSender zentaVikCom)
        {
            var pingTaskFactory = new TaskFactory(new HelperFunctions.LimitedConcurrencyLevelTaskScheduler(2));

            var res = new FastestServerWithList();
            var tasks = new LinkedList<Task>();
            var ret = new TaskCompletionSource<FastestServerWithList>();

            cgApiServerList.ForEach(server =>
            {
                // StartNew with an async lambda yields Task<Task>, so Unwrap is needed; without
                // it, t would finish at the first await and WhenAll would fire before probes end.
                var t = pingTaskFactory.StartNew(async () =>
                {
                    // create tester
                    BaseServerTester tester;
                    switch (serverType)
                    {
                        case VpnConnectionType.OpenVPN:
                            tester = new OpenVpnTester(zentaVikCom);
                            break;
                        case VpnConnectionType.L2TP:
                            tester = new L2TPTester(zentaVikCom);
                            break;
                        case VpnConnectionType.IKEv2:
                            tester = new IKEv2Tester(zentaVikCom);
                            break;
                        default:
                            // An unsupported type faults only this probe's task; the WhenAll
                            // continuation still runs, because ContinueWith without options runs
                            // on faults too.
                            throw new ArgumentOutOfRangeException(nameof(serverType), serverType, null);
                    }
                    await tester.TestServer(server, res, ret);
                }).Unwrap();

                t.GrabExceptionsAndReturnTask().ConfigureAwait(false);

                lock (tasks)
                    tasks.AddLast(t);
            });

            // With an empty server list WhenAll is already complete, so an empty result with a
            // null FastestServer is delivered at once.
            Task.WhenAll(tasks).ContinueWith(d =>
            {

                if (res.AllReachableServer.Count > 0)
                {
                    // Pings of 120, 40 and 300 become 40, 120, 300. A fastest server already set
                    // by a tester is kept even if it is not first.
                    if (res.AllReachableServer.Count > 1)
                    {
                        var orderedList = from o in res.AllReachableServer orderby o.Ping select o;
                        res.AllReachableServer = new LinkedList<ServerTestResult>(orderedList);
                    }
                    if (res.FastestServer == null)
                        res.FastestServer = res.AllReachableServer.First();
                }

                // TrySetResult leaves ret unchanged if it was already completed, for example by a
                // tester, which also received ret.
                ret.TrySetResult(res);
            });

            return ret.Task;
        }

        public static Task<ServerTestResult> GetFastestServer(CgApiServer cgApiServer, VpnType serverType, EventSender zentaVikCom)
        {
            return (GetFastestServer(new List<CgApiServer> { cgApiServer }, serverType, zentaVikCom));
        }

        public static async Task<ServerTestResult> GetFastestServer(List<CgApiServer> cgApiServerList, VpnType serverType, EventSender zentaVikCom)
        {
            WhiteListServers(cgApiServerList, zentaVikCom);

            var result = await GetReachableServerList(cgApiServerList, CgBase.GetCorrectServerType(serverType), zentaVikCom);
            // The fallback runs only for OpenVPN requests, because the first probe used the type
            // mapped by GetCorrectServerType.
            if (result.FastestServer == null || result.FastestServer.Ping >= 9999)
            {
                if (serverType == VpnType.OpenVPN)
                {
                    result = await GetReachableServerList(cgApiServerList, VpnConnectionType.OpenVPN, zentaVikCom);
                }
            }

            // Null when no server was reachable.
            return result.FastestServer;
        }
    }
}
