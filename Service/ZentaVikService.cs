using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZalbeLio.Components.Log;
using ZentaVik.Communication;
using ZentaVik.Settings;
using ZentaVik.VPNServices;
using ZentaVik.VPNServices.OpenVPN;
using ConnectionLostOperation = ZentaVik.VPNServices.ConnectionLostOperation;
using SecureConnectMode = ZentaVik.VPNServices.SecureConnectMode;
using NetHelpers = ZentaVik.VPNServices.Helpers.Helpers;

namespace Service
{
    /// <summary>
    /// The service behind IZentaVikCom: one instance per client session. The engine, the kill switch,
    /// the subscribers, the log and what the last connect asked for are shared by all sessions, so every
    /// subscriber gets the engine's events.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class ZentaVikService : IZentaVikCom
    {
        /// <summary>
        /// Shared by every session and wired to the subscribers once, in the static constructor.
        /// </summary>
        internal static readonly OpenVpn Vpn = new OpenVpn(Constants.OpenVpnBinPath);
        private static readonly FirewallHelper Firewall = new FirewallHelper();
        private static readonly List<IZentaVikComCallback> Subscribers = new List<IZentaVikComCallback>();
        private static readonly McSessionLogItems Log = new McSessionLogItems();
        // Hosts let through the connection lock, per list identifier ("" for the list without one).
        private static readonly Dictionary<string, List<string>> WhiteLists = new Dictionary<string, List<string>>();
        // The name servers each changed adapter had before the first change.
        private static readonly Dictionary<string, string> OriginalNameServers = new Dictionary<string, string>();
        private static readonly HashSet<PeLauncherOptions> PeLauncherStates = new HashSet<PeLauncherOptions>();
        private static VpnServerConnectionParams _lastParams;
        private static ConnectionLostOperation _connectionLost;
        // The last connect's server and API host: the exceptions of the locks that guard it.
        private static string[] _lockHosts = new string[0];
        private static bool _locked;
        private static bool _defaultRouteActivated = true;
        private static string _lastDebugData = string.Empty;

        private IZentaVikComCallback _callback;

        /// <summary>
        /// A static constructor runs once per process, so each engine event gets exactly one
        /// handler however many sessions open.
        /// </summary>
        static ZentaVikService()
        {
            Vpn.OnConnected += s => OnConnected(ConnectionStatus.Connected);
            Vpn.OnConnectedWithErrors += s => OnConnected(ConnectionStatus.ConnectedWithErrors);
            Vpn.OnServerNotReachable += s => NotifyStatus(ConnectionStatus.ServerNotReachable);
            Vpn.OnNeedsReconnect += s => NotifyStatus(ConnectionStatus.DoReconnect);
            Vpn.OnOptionsError += s => NotifyStatus(ConnectionStatus.GeneralError);
            Vpn.OnVpnExited += s => NotifyStatus(ConnectionStatus.VpnExited);
            Vpn.OnConnectionDropped += s => OnConnectionDropped();
            Vpn.OnAuthError += s => Notify(c => c.OnAuthError());
            Vpn.OnCertificateMissing += s => Notify(c => c.OnCertificateMissing());
            Vpn.OnTapUpdateRequired += s => Notify(c => c.OnTapUpdateRequired(_lastDebugData));
            Vpn.OnTlsError += s => Notify(c => c.OnTlsError());
            Vpn.OnMtuError += s => Notify(c => c.OnMtuError());
            Vpn.OnNetShError += s => Notify(c => c.OnNetShRouteError());
            Vpn.OnTrafficDataAvailable += (received, sent) => Notify(c => c.OnTrafficChanged(new TrafficChangeParams { BytesReceived = received, BytesSend = sent }));
            Vpn.OnDebugDataAvailable += debugData =>
            {
                // Kept so a later TAP update notice can carry the engine's most recent debug
                // output.
                _lastDebugData = debugData;
                AddLogEntry(new McOpenVpnLogItem(debugData));
                Notify(c => c.OnDebugDataAvailable(debugData));
            };
        }

        #region Engine events

        /// <summary>
        /// Callbacks run on a snapshot taken under the lock, so the lock is not held while a client
        /// is called and (un)subscribing meanwhile can't disturb the walk. A subscriber whose call
        /// throws is dropped and gets no later events.
        /// </summary>
        private static void Notify(Action<IZentaVikComCallback> callback)
        {
            IZentaVikComCallback[] subscribers;
            lock (Subscribers)
            {
                subscribers = Subscribers.ToArray();
            }
            foreach (var subscriber in subscribers)
            {
                try
                {
                    callback(subscriber);
                }
                catch (Exception)
                {
                    // The client's channel is gone.
                    lock (Subscribers)
                    {
                        Subscribers.Remove(subscriber);
                    }
                }
            }
        }

        private static void NotifyStatus(ConnectionStatus status)
        {
            var args = new ConnectionStatusChangedEventArgs { CurrentConnectionStatus = status };
            // Before the first connect has stored its parameters, the server fields stay unset.
            if (_lastParams != null)
            {
                args.ServerName = _lastParams.ServerName;
                args.ServerCountry = _lastParams.ServerCountry;
                args.ServerIp = _lastParams.ServerIp;
            }
            Notify(c => c.OnConnectionStatusChanged(args));
        }

        /// <summary>
        /// Reads _lastParams without a null check, so it must only run after Connect has stored
        /// parameters.
        /// </summary>
        private static void OnConnected(ConnectionStatus status)
        {
            var connectionParams = _lastParams;
            if (connectionParams.SecureConnect && connectionParams.SecureConnectMode == SecureConnectMode.UnlockDuringConnection)
            {
                // The lock only guarded the connecting; the port blocks stay.
                Firewall.UnlockInternetConnection(FirewallHelper.LockType.LockIpv4);
                Firewall.UnlockInternetConnection(FirewallHelper.LockType.LockIpv6);
                _locked = false;
            }
            else if (connectionParams.SecureConnect && connectionParams.SecureConnectMode == SecureConnectMode.UnlockOnlyInterface)
            {
                // Only the TAP adapters are opened; the full lock stays in place and _locked stays
                // true.
                Firewall.UnlockInterface(NetHelpers.GetTapV9InterfaceIndexes());
            }
            if (!string.IsNullOrEmpty(connectionParams.NameServer1))
            {
                // Every adapter whose description contains "TAP-Win", in any case, gets the name
                // servers; ChangeNameServer records each one's originals first so a disconnect can
                // restore them.
                foreach (var tap in NetworkInterface.GetAllNetworkInterfaces().Where(a => a.Description.IndexOf("TAP-Win", StringComparison.InvariantCultureIgnoreCase) >= 0))
                {
                    ChangeNameServer(tap.Id, connectionParams.NameServer1, connectionParams.NameServer2);
                }
            }
            // Subscribers hear of the connection only after the lock and name server changes above
            // are done.
            NotifyStatus(status);
        }

        private static void OnConnectionDropped()
        {
            // Acts only when the client has not taken over disconnect handling; subscribers are
            // told of the drop in every case.
            if (_lastParams != null && !_lastParams.GuiHandlesDisconnects)
            {
                switch (_connectionLost)
                {
                    case ConnectionLostOperation.LockInternet:
                        // Exceptions are the last connect's server and API host, so a later
                        // reconnect can still reach them.
                        LockInternet(_lockHosts);
                        break;
                    case ConnectionLostOperation.Reconnect:
                        // Captured so the reconnect uses the dropped connection's parameters even
                        // if another connect replaces _lastParams first. Connect blocks, so it
                        // runs on the thread pool rather than in the event handler.
                        var connectionParams = _lastParams;
                        Task.Run(() => Connect(connectionParams));
                        break;
                }
            }
            Notify(c => c.OnConnectionDropped());
        }

        #endregion

        #region Shared operations

        /// <summary>
        /// The hosts a lock lets through: every white list's and the given ones.
        /// </summary>
        internal static List<string> LockExceptions(IEnumerable<string> hosts)
        {
            lock (WhiteLists)
            {
                return WhiteLists.Values.SelectMany(list => list).Concat(hosts).Where(host => !string.IsNullOrEmpty(host)).Distinct().ToList();
            }
        }

        private static void LockInternet(string[] hosts)
        {
            // Blocks on the firewall; _locked takes what the firewall reports, so a lock that
            // fails leaves it false.
            _locked = Firewall.LockInternetConnection(LockExceptions(hosts)).Result;
        }

        /// <summary>
        /// The hosts are stored even while unlocked, so the next lock includes them; while locked,
        /// each is also added to the live lock. Duplicates are kept here and collapsed by
        /// LockExceptions.
        /// </summary>
        private static void AddToWhiteList(string listIdentifier, List<string> aHostOrIp)
        {
            lock (WhiteLists)
            {
                if (!WhiteLists.TryGetValue(listIdentifier, out var list))
                {
                    WhiteLists[listIdentifier] = list = new List<string>();
                }
                list.AddRange(aHostOrIp);
            }
            if (_locked)
            {
                foreach (var host in aHostOrIp)
                {
                    Firewall.AddException(host).Wait();
                }
            }
        }

        private static bool ChangeNameServer(string adapter, string ns1, string ns2)
        {
            lock (OriginalNameServers)
            {
                // Only the first change per adapter records its name servers, so repeated changes
                // still revert to what it had before any of them.
                if (!OriginalNameServers.ContainsKey(adapter))
                {
                    OriginalNameServers[adapter] = NetHelpers.GetNsForAdapter(adapter);
                }
            }
            return NetHelpers.ChangeNsAndNotify(adapter, ns1, ns2);
        }

        private static void AddLogEntry(McBaseLogItem entry)
        {
            lock (Log)
            {
                Log.AddEntry(entry);
            }
        }

        private static bool Connect(VpnServerConnectionParams connectionParams)
        {
            // A connection string with an injected option is refused outright; otherwise options
            // outside the allowed list are stripped before it is stored or used. A refused connect
            // leaves the previous parameters and log session untouched.
            var connectionString = connectionParams.ConnectionString ?? string.Empty;
            if (CommandSanitizeHelpers.ContainsCodeInjection(connectionString))
            {
                AddLogEntry(new McSystemLogItem { Info = "CONNECTION REFUSED: THE CONNECTION STRING CARRIES AN INJECTED OPTION" });
                return false;
            }
            connectionParams.ConnectionString = CommandSanitizeHelpers.RemoveNonWhitelistedCommands(connectionString);
            // Stored before the lock and the engine start, because the engine's event handlers
            // read _lastParams.
            _lastParams = connectionParams;
            _connectionLost = connectionParams.ConnectionLost;
            lock (Log)
            {
                // Every accepted connect starts a new log session.
                Log.NewSession();
            }

            // Only the API URL's host is let through. A malformed URL makes the Uri constructor
            // throw here, after _lastParams has been replaced.
            var apiHost = string.IsNullOrEmpty(connectionParams.ApiServerBaseUrl) ? null : new Uri(connectionParams.ApiServerBaseUrl).Host;
            // A null API host is filtered out by LockExceptions.
            _lockHosts = new[] { connectionParams.ServerIp, apiHost };
            // Locking before the engine starts means the connecting happens under the lock, with
            // the server and API host as exceptions.
            if (connectionParams.SecureConnect && connectionParams.SecureConnectMode != SecureConnectMode.None)
            {
                LockInternet(_lockHosts);
            }
            // A null PortBlocks means no ports are blocked.
            foreach (var port in connectionParams.PortBlocks ?? new int[0])
            {
                Firewall.LockPort(port);
            }

            // Default routes are added only if this connect asks for them and the client has not
            // deactivated them. Blocks until the engine answers.
            return Vpn.ConnectToVpnServer(connectionParams.ServerIp, connectionParams.ServerPort, connectionParams.UserName, connectionParams.UserPassword,
                connectionParams.UserCertificateBasePath, connectionParams.CaCertificateBasePath, connectionParams.ConnectionString,
                connectionParams.AddDefaultRoutes && _defaultRouteActivated, connectionParams.RoutingExceptions, connectionParams.Proxy).Result;
        }

        #endregion

        #region Subscription

        public void SubscribeToEvents()
        {
            // Valid only inside a service call, where OperationContext.Current is set.
            SubscribeToEvents(OperationContext.Current.GetCallbackChannel<IZentaVikComCallback>());
        }

        /// <summary>
        /// Keeps the session's callback; in-process callers hand theirs in here.
        /// </summary>
        internal void SubscribeToEvents(IZentaVikComCallback callback)
        {
            // A session keeps one callback; one already in the list is not added twice.
            _callback = callback;
            lock (Subscribers)
            {
                if (!Subscribers.Contains(callback))
                {
                    Subscribers.Add(callback);
                }
            }
        }

        /// <summary>
        /// Removes only this session's callback; nothing happens if the session never subscribed.
        /// </summary>
        public void UnSubscribeFromEvents()
        {
            lock (Subscribers)
            {
                Subscribers.Remove(_callback);
            }
        }

        #endregion

        #region Connection

        public bool ConnectToVpnServer(VpnServerConnectionParams connectionParams)
        {
            return Connect(connectionParams);
        }

        public bool DisconnectFromVpnServer(bool doUnlockAndFireEvent)
        {
            // The engine is stopped before name servers are reverted. With doUnlockAndFireEvent
            // false the lock stays and subscribers are not told.
            var result = Vpn.DisconnectFromVpnServer(false).Result;
            RevertAllNameServerChanges();
            if (doUnlockAndFireEvent)
            {
                UnlockInternetConnection();
                NotifyStatus(ConnectionStatus.NotConnected);
            }
            return result;
        }

        public ConnectionStatus GetConnectionStatus()
        {
            return Vpn.ConnectStatus;
        }

        public VpnServerLastConnectionInfos GetLastConnectionInfos()
        {
            var infos = new VpnServerLastConnectionInfos();
            if (_lastParams != null)
            {
                infos.Assign(_lastParams);
            }
            return infos;
        }

        /// <summary>
        /// Holds only until the next connect, which replaces it with that connect's setting.
        /// </summary>
        public void LockInternetConnectionOnConnectionLoose(ConnectionLostOperation doLockOperation)
        {
            _connectionLost = doLockOperation;
        }

        public void ActivateDefaultRoute()
        {
            // Read by the next connect; a running connection's routes are not touched.
            _defaultRouteActivated = true;
        }

        public void DeactivateDefaultRoute()
        {
            _defaultRouteActivated = false;
        }

        public bool IsDefaultRouteActivated()
        {
            return _defaultRouteActivated;
        }

        #endregion

        #region Kill switch

        public bool IsInternetConnectionLocked()
        {
            return _locked;
        }

        public void LockInternetConnection()
        {
            // Lets through only the white-listed hosts, not the last connect's server or API host.
            LockInternet(new string[0]);
        }

        public void UnlockInternetConnection()
        {
            // Asks the firewall to lift every lock type at once.
            Firewall.UnlockInternetConnection(FirewallHelper.LockType.LockAll);
            _locked = false;
        }

        public void WhiteListHostForConnectionLock(List<string> aHostOrIp)
        {
            AddToWhiteList(string.Empty, aHostOrIp);
        }

        public void AddHostToConnectionWhiteList(string listIdentifier, List<string> aHostOrIp)
        {
            AddToWhiteList(listIdentifier, aHostOrIp);
        }

        public void ClearConnectionWhiteList(string listIdentifier)
        {
            lock (WhiteLists)
            {
                // Removing an identifier that has no list changes nothing.
                WhiteLists.Remove(listIdentifier);
            }
            if (_locked)
            {
                // The firewall drops exceptions only by unlocking: lock again without the list.
                Firewall.UnlockInternetConnection(FirewallHelper.LockType.LockIpv4);
                Firewall.UnlockInternetConnection(FirewallHelper.LockType.LockIpv6);
                LockInternet(_lockHosts);
            }
        }

        #endregion

        #region Name servers and TAP adapter

        public bool ChangeNameServerForAdapter(NameServerChangeParams nsParams)
        {
            return ChangeNameServer(nsParams.AdapterNameToChange, nsParams.NameServer1, nsParams.NameServer2);
        }

        public void RevertAllNameServerChanges()
        {
            // Each adapter gets its recorded servers back as the only server, then the records are
            // cleared so the next change records afresh.
            lock (OriginalNameServers)
            {
                foreach (var adapter in OriginalNameServers)
                {
                    NetHelpers.ChangeNsAndNotify(adapter.Key, adapter.Value, null);
                }
                OriginalNameServers.Clear();
            }
        }

        public void SetTapAdapterMediaStatus(MediaStatus aMediaStatus)
        {
            NetHelpers.SetAllTapV9MediaStatus(aMediaStatus);
        }

        public void SetTapAdapterMtu(int aMtu)
        {
            NetHelpers.SetAllTapV9Mtu(aMtu);
        }

        public void CorrectTapProtocolls()
        {
            NetHelpers.CorrectProtocolsForAdapter(false);
        }

        public void CorrectTapProtocollsWithParams(bool disableIpV6)
        {
            NetHelpers.CorrectProtocolsForAdapter(disableIpV6);
        }

        public void SetIpV6Status(string adapter, bool disableIpV6)
        {
            NetHelpers.CorrectProtocolsForAdapter(disableIpV6, adapter);
        }

        #endregion

        #region Debug log

        public void AddToDebugLog(string aDebugData)
        {
            lock (Log)
            {
                Log.AddEntry(aDebugData);
            }
        }

        public void ClearDebugLog()
        {
            lock (Log)
            {
                Log.Sessions.Clear();
            }
        }

        public string GetConnectionLog()
        {
            lock (Log)
            {
                return JsonConvert.SerializeObject(Log, McSerializedItem.SerializerSettings.GetDefaultSerializerSettings());
            }
        }

        public string[] GetLastLogEntries(int logEntries)
        {
            lock (Log)
            {
                // Entries come grouped by session, then by entry type, so the "last" ones are the
                // last of that order, not the newest in time.
                var entries = Log.Sessions.SelectMany(session => session.EventTypes).SelectMany(type => type.Value).ToList();
                // With 10 entries, logEntries 3 gives the last 3; 0 or a negative count gives
                // none; more than 10 gives all.
                return entries.Skip(Math.Max(0, entries.Count - logEntries)).Select(entry => entry.GetJsonRepresentation()).ToArray();
            }
        }

        #endregion

        #region Launcher, client update, applications

        public void SetPeLauncherState(PeLauncherOptions peLauncherOptions, PeLauncherOperation operation)
        {
            lock (PeLauncherStates)
            {
                // Any operation other than Add removes the option.
                if (operation == PeLauncherOperation.Add)
                {
                    PeLauncherStates.Add(peLauncherOptions);
                }
                else
                {
                    PeLauncherStates.Remove(peLauncherOptions);
                }
            }
        }

        public PeLauncherOptions[] GetPeLauncherStates()
        {
            lock (PeLauncherStates)
            {
                return PeLauncherStates.ToArray();
            }
        }

        /// <summary>
        /// The service has no source of client updates.
        /// </summary>
        public bool IsClientUpdateAvailable()
        {
            return false;
        }

        /// <summary>
        /// A foreground update is one the running client asked for: it is started again afterwards.
        /// </summary>
        public void StartClientUpdate(bool doForegroundUpdate)
        {
            // The flag is saved at once.
            ServiceSettings.Settings.ClientWasRunningBeforeUpdating = doForegroundUpdate;
            ServiceSettings.Settings.SaveSettings();
        }

        public void CloseApplication(string applicationName)
        {
            // Blocks until the close has finished.
            NetHelpers.CloseProcess(applicationName).Wait();
        }

        #endregion
    }
}
