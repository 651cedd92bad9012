/*
 * Decides, per process, whether new TCP connections and UDP sockets may pass, using callbacks from
 * the NFAPI filter driver. Start registers this object with the driver and installs base rules.
 * The driver then calls tcpConnectRequest and udpCreated, which both use HandleConnectionRequest
 * to match the process against AppRules. When no rule settles the case, an event is stored in the
 * static AppFilterEventArgs dictionary and raised to AppFilterEvent subscribers. The answer comes
 * back through SetProcessAction, which updates the rules and drops the queued events, while
 * udpSend checks the stored UDP entry for each datagram. Stop completes pending TCP requests,
 * frees the driver and clears the rules.
 */
namespace ZentaVik.FilterApi.AppFilter {
    using ZentaVik.FilterApi;
    using ZentaVik.FilterApi.Api;
    using ZentaVik.FilterApi.AppFilterInterface;
    using ZentaVik.FilterApi.Helpers;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Callbacks with empty bodies take no action, so only TCP connect requests, UDP socket
    /// creation and close, and UDP sends are acted on.
    /// </summary>
    public class AppFilter : NF_EventHandler, IZentaVikAppFilter {
        public void threadStart()
        {
        }

        public void threadEnd()
        {
        }

        public void tcpConnectRequest(ulong id, ref NF_TCP_CONN_INFO pConnInfo)
        {
            // The verdict is written into the ref struct so the driver applies it to this request;
            // passing no UDP info makes HandleConnectionRequest treat the request as TCP.
            pConnInfo.filteringFlag = (uint) this.HandleConnectionRequest(id, pConnInfo.processId, null, new NF_TCP_CONN_INFO?(pConnInfo));
        }

        public void tcpConnected(ulong id, NF_TCP_CONN_INFO pConnInfo)
        {
        }

        public void tcpClosed(ulong id, NF_TCP_CONN_INFO pConnInfo)
        {
        }

        public void tcpReceive(ulong id, IntPtr buf, int len)
        {
        }

        public void tcpSend(ulong id, IntPtr buf, int len)
        {
        }

        public void tcpCanReceive(ulong id)
        {
        }

        public void tcpCanSend(ulong id)
        {
        }

        public void udpConnectRequest(ulong id, ref NF_UDP_CONN_REQUEST pConnReq)
        {
        }

        /// <summary>
        /// UDP is decided at socket creation rather than at connect request. A Block verdict is
        /// queued as a Block entry, so the verdict is applied per datagram in udpSend.
        /// </summary>
        public void udpCreated(ulong id, NF_UDP_CONN_INFO pConnInfo)
        {
            // While closed or paused no entry is made, so later datagrams on this socket find
            // nothing and are sent.
            if (!this.Closed && !this.Paused) {
                if (this.HandleConnectionRequest(id, pConnInfo.processId, new NF_UDP_CONN_INFO?(pConnInfo), null) == NF_FILTERING_FLAG.NF_BLOCK)
                    lock (AppFilterEventArgs)
                        AppFilterEventArgs.TryAdd(GetConnectionDictionaryEntry(id, true), new AppFilterEventArg() { EndpointId = id, Pid = pConnInfo.processId, UdpConnInfo = pConnInfo,
                            ProcessName = NFAPI.nf_getProcessName(pConnInfo.processId).GetOnlyProcessName(), Protocol = Protocol.Udp, ActionType = ActionType.Block, IsUdp = true });
            }
        }

        public void udpClosed(ulong id, NF_UDP_CONN_INFO pConnInfo)
        {
            // Removes the socket's entry whatever its action, so a Block entry that udpSend keeps
            // ends with the socket.
            lock (AppFilterEventArgs)
                AppFilterEventArgs.TryRemove(GetConnectionDictionaryEntry(id, true), out _);
        }

        public void udpReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options, int optionsLen)
        {
        }

        public void udpSend(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options, int optionsLen)
        {
            bool doSend = true;
            if (!this.Closed && !this.Paused) {
                lock (AppFilterEventArgs) {
                    AppFilterEventArg arg;
                    if (AppFilterEventArgs.TryGetValue(GetConnectionDictionaryEntry(id, true), out arg)) {
                        if (arg.IsUdp) {
                            // Example: an Ask entry drops the first datagram and is then removed,
                            // so the next datagram finds no entry and is sent.
                            if ((arg.ActionType == ActionType.Block) || (arg.ActionType == ActionType.BlockOnce) || (arg.ActionType == ActionType.Ask))
                                doSend = false;
                        }
                        //  udp wait only one action
                        // The entry is removed after the first datagram unless it is a Block
                        // verdict, kept until the socket closes. Datagrams with no entry are sent.
                        if (arg.ActionType != ActionType.Block)
                            AppFilterEventArgs.TryRemove(GetConnectionDictionaryEntry(id, true), out _);
                    }
                }
            }
            // A datagram leaves only through nf_udpPostSend, so skipping the call drops it.
            if (doSend)
                ApiCallDelegates.nf_udpPostSend(id, remoteAddress, buf, len, options);
        }

        public void udpCanReceive(ulong id)
        {
        }

        public void udpCanSend(ulong id)
        {
        }

        /// <summary>
        /// Returns the driver verdict for one connection: NF_BLOCK only from a matching Block or
        /// BlockOnce rule, NF_ALLOW in every other case. With no rule for the process it is allowed
        /// silently; with rules but no decisive one, an event may also be queued and raised.
        /// </summary>
        private NF_FILTERING_FLAG HandleConnectionRequest(ulong connectionId, uint processId, NF_UDP_CONN_INFO? udpConnInfo, NF_TCP_CONN_INFO? tcpConnInfo)
        {
            if (this.Paused)
                return NF_FILTERING_FLAG.NF_ALLOW;
            var processName = NFAPI.nf_getProcessName(processId).GetOnlyProcessName();

            // A closed filter, pid 0 or 1, and the three named processes bypass the rules; these
            // names are compared without regard to case.
            if (this.Closed || (processId <= 1) || processName.Equals("System", StringComparison.InvariantCultureIgnoreCase)
                    || processName.Equals("svchost", StringComparison.InvariantCultureIgnoreCase) || processName.Equals("devenv", StringComparison.InvariantCultureIgnoreCase))
                return NF_FILTERING_FLAG.NF_ALLOW;

            LinkedList<AppRule> foundRules = this.FindProcessNameInRules(processId, processName, true);
            if ((foundRules == null) || (foundRules.Count == 0))
                return NF_FILTERING_FLAG.NF_ALLOW;
            if (foundRules.Count > 0) {
                foreach (var rule in foundRules) {
                    // && binds tighter than ||, so an Allow rule matches whatever its Pid, while
                    // AllowOnce matches only the requesting pid; the same holds for Block and
                    // BlockOnce below. The first rule in list order that matches wins.
                    if ((rule.Pid == processId) && (rule.ActionType == ActionType.AllowOnce) || (rule.ActionType == ActionType.Allow))
                        return NF_FILTERING_FLAG.NF_ALLOW;
                    if ((rule.Pid == processId) && (rule.ActionType == ActionType.BlockOnce) || (rule.ActionType == ActionType.Block))
                        return NF_FILTERING_FLAG.NF_BLOCK;
                }
            }

            // Reached only when rules exist but none decided, so the first rule's action, such as
            // Ask or a Once rule of another pid, is carried into the event.
            AppFilterEventArg appFilterEventArg = new AppFilterEventArg() {
                EndpointId = connectionId,
                Pid = processId,
                ProcessName = processName,
                Protocol = Helper.GetInternalProtocolType((udpConnInfo == null) ? ProtocolType.Tcp : ProtocolType.Udp),
                ActionType = foundRules.First.Value.ActionType,
                IsHandled = false,
                IsFired = false,
                IsUdp = udpConnInfo != null
            };
            // IsUdp already reflects udpConnInfo, so only the struct for the request's protocol is
            // copied.
            if ((appFilterEventArg.IsUdp && udpConnInfo.HasValue))
                appFilterEventArg.UdpConnInfo = udpConnInfo.Value;
            if ((!appFilterEventArg.IsUdp && tcpConnInfo.HasValue))
                appFilterEventArg.TcpConnInfo = tcpConnInfo.Value;

            // An empty dictionary means no prompt can be pending, so the event is raised at once.
            if (AppFilterEventArgs.Count == 0) {
                this.FireAndAddInQueue(appFilterEventArg);
                return NF_FILTERING_FLAG.NF_ALLOW;
            }

            LinkedList<AppFilterEventArg> foundProcessesWithSamePid = new LinkedList<AppFilterEventArg>();
            LinkedList<AppFilterEventArg> foundProcessesWithDifferentPid = new LinkedList<AppFilterEventArg>();

            // The lock stops other locked sections from changing entries during the scan; the two
            // lists have their own locks because Parallel.ForEach adds to them from several
            // threads.
            lock (AppFilterEventArgs) {
                Parallel.ForEach(AppFilterEventArgs,
                    e => {
                        if (e.Value.ProcessName.Equals(appFilterEventArg.ProcessName, StringComparison.InvariantCultureIgnoreCase)) {
                            if (e.Value.Pid == processId)
                                lock (foundProcessesWithSamePid) foundProcessesWithSamePid.AddLast(e.Value);
                            else
                                lock (foundProcessesWithDifferentPid) foundProcessesWithDifferentPid.AddLast(e.Value);
                        }
                    }
                );
            }

            // A stored entry for the same pid suppresses a new event. Otherwise an event is raised
            // unless another pid with the same name, compared here with exact case, already has a
            // fired one, so a second instance waits on the first one's prompt.
            if (foundProcessesWithSamePid.Count == 0) {
                AppFilterEventArg alreadyFiredEvent = null;
                foreach (var process in foundProcessesWithDifferentPid) {
                    if (!processName.Equals(process.ProcessName) || !process.IsFired) continue;
                    alreadyFiredEvent = process;
                    break;
                }
                if (alreadyFiredEvent == null)
                    this.FireAndAddInQueue(appFilterEventArg);
            }

            return NF_FILTERING_FLAG.NF_ALLOW;
        }

        /// <summary>
        /// A blank name gives null, which HandleConnectionRequest treats like having no rules.
        /// </summary>
        private LinkedList<AppRule> FindProcessNameInRules(uint pId, string processName, bool ignorePid = false)
        {
            lock (AppRules) {
                return string.IsNullOrWhiteSpace(processName)
                    ? null
                    : Helper.SmartFind(pId, processName, AppRules, ignorePid);
            }
        }

        private void FireAndAddInQueue(AppFilterEventArg appFilterEventArg)
        {
            // Without subscribers nothing is stored either, so a later request can still raise the
            // event.
            if ((appFilterEventArg == null) || (AppFilterEvent == null))
                return;
            // Set before the entry is stored, so scans under the lock see every stored entry from
            // here as fired.
            appFilterEventArg.IsFired = true;
            lock (AppFilterEventArgs) {
                AppFilterEventArgs.TryAdd(GetConnectionDictionaryEntry(appFilterEventArg), appFilterEventArg);
            }
            // Handlers run on the thread pool, so the driver callback returns without waiting for
            // an answer.
            Task.Run(
                () => AppFilterEvent(this, appFilterEventArg));
        }

        internal static string GetConnectionDictionaryEntry(AppFilterEventArg appEvent)
        {
            return GetConnectionDictionaryEntry(appEvent.EndpointId, appEvent.IsUdp);
        }

        /// <summary>
        /// The protocol prefix keeps TCP and UDP ids apart: TCP id 42 gives "T42" and UDP id 42
        /// gives "U42".
        /// </summary>
        internal static string GetConnectionDictionaryEntry(ulong endpointId, bool isUdp)
        {
            return $"{(isUdp ? "U" : "T")}{endpointId}";
        }

        /// <summary>
        /// Shared by driver callbacks and public callers; the code here locks the list itself
        /// whenever it reads or changes it.
        /// </summary>
        public LinkedList<AppRule> AppRules { get; } = new LinkedList<AppRule>();
        private bool Closed { get; set; }
        private bool Paused { get; set; }
        private bool IsStarted { get; set; }

        /// <summary>
        /// Repeated calls return early once started. nf_init is tried up to ten times, one second
        /// apart; if every attempt fails, Start returns with IsStarted still false.
        /// </summary>
        public void Start()
        {
            if (IsStarted)
                return;

            // A failure to adjust privileges is ignored, and initialization goes ahead.
            try {
                ApiCallDelegates.nf_adjustProcessPriviledges();
            } catch (Exception) {
            }

            int connectionRetry = 10;
            var connectResult = NF_STATUS.NF_STATUS_SUCCESS;
            do {
                connectResult = NFAPI.nf_init("cgnetfilter1521", this);
                if (connectResult != NF_STATUS.NF_STATUS_SUCCESS) {
                    connectionRetry--;
                    Thread.Sleep(1000);
                }
            } while ((connectResult != NF_STATUS.NF_STATUS_SUCCESS) && connectionRetry > 0);

            if ((connectResult != NF_STATUS.NF_STATUS_SUCCESS) && (connectionRetry <= 0))
                return;
            // Clears a Closed state left by Stop(true), so the callbacks filter again.
            if (Closed)
                this.Closed = false;
            SetBaseRules();
            IsStarted = true;
            Paused = false;
        }

        /// <summary>
        /// Adds two outbound driver rules, the second limited to UDP.
        /// </summary>
        private static void SetBaseRules()
        {
            NFAPI.nf_addRule(new NF_RULE() {filteringFlag = 16, direction = (byte) NF_DIRECTION.NF_D_OUT}, 0);
            NFAPI.nf_addRule(new NF_RULE() {filteringFlag = 2, protocol = (int) ProtocolType.Udp, direction = (byte) NF_DIRECTION.NF_D_OUT}, 0);
        }

        /// <summary>
        /// Pending TCP requests are completed and closed, and driver rules deleted, while the
        /// driver is still up, before nf_free. With isClosed true the callbacks allow everything
        /// until Start runs again.
        /// </summary>
        public void Stop(bool isClosed = false)
        {
            if (IsStarted) {
                Closed = isClosed;
                CloseExistingConnections();
                this.Destroy();
                this.ClearRules();
                IsStarted = false;
            }
        }

        /// <summary>
        /// While paused, connect requests are allowed and UDP entries are neither made nor checked,
        /// but rules and queued events are kept.
        /// </summary>
        public void Pause()
        {
            Paused = true;
        }

        public void Resume()
        {
            Paused = false;
        }

        /// <summary>
        /// A null config throws FilterException; each rule goes through SetRule, which skips blank
        /// names and names already present.
        /// </summary>
        public void SetRules(AppConfigObject appConfig)
        {
            if (appConfig == null) {
                throw new FilterException(ReturnCode.FailAppSetRules, $"{GetType().Name}.{MethodBase.GetCurrentMethod().Name} param is null");
            }
            foreach (var rule in appConfig.Rules)
                SetRule(rule);
        }

        public void SetProcessAction(uint pId, string processName, ActionType action)
        {
            SetProcessAction(pId, processName, action, true);
        }

        /// <summary>
        /// Records an answer for a process. Allow and Block are looked up with ignorePid true, the
        /// Once actions and Ask with it false. For a Once answer, other pids with the same name and
        /// queued events get the same answer through a recursive call with doSubChecks false, which
        /// stops further recursion.
        /// </summary>
        private void SetProcessAction(uint pId, string processName, ActionType action, bool doSubChecks)
        {
            LinkedList<AppFilterEventArg> foundProcessesWithDifferentPid = new LinkedList<AppFilterEventArg>();
            LinkedList<AppRule> foundRules;
            lock (AppRules) {
                foundRules = Helper.SmartFind(pId, processName, AppRules, action == ActionType.Allow || action == ActionType.Block);
            }

            if (doSubChecks && (action == ActionType.AllowOnce || action == ActionType.BlockOnce)) {
                lock (AppFilterEventArgs) {
                    Parallel.ForEach(AppFilterEventArgs,
                        e => {
                            if (processName.Equals(e.Value.ProcessName, StringComparison.InvariantCultureIgnoreCase) && e.Value.Pid != pId) {
                                lock (foundProcessesWithDifferentPid) foundProcessesWithDifferentPid.AddLast(e.Value);
                            }
                        });
                }
            }

            // Existing rules are overwritten; otherwise a rule is added with the name as given.
            // Any action but Ask removes the queued events for that name, so they no longer
            // suppress new events.
            if ((foundRules != null) && (foundRules.Count > 0)) {
                foreach (var rule in foundRules) {
                    rule.ActionType = action;
                    if (action != ActionType.Ask)
                        RemoveEventsForRule(rule);
                }
            }
            else {
                AppRule newRule = new AppRule() {
                    ActionType = action,
                    Pid = pId,
                    ProcessName = processName
                };
                lock (AppRules)
                    AppRules.AddLast(newRule);
                if (action != ActionType.Ask)
                    RemoveEventsForRule(newRule);
            }

            if (doSubChecks && action != ActionType.Ask) {
                Parallel.ForEach(foundProcessesWithDifferentPid, process => SetProcessAction(process.Pid, process.ProcessName, action, false));
            }
        }

        /// <summary>
        /// Queued events are cleared only when Closed is set, so a direct call while open keeps
        /// them.
        /// </summary>
        public void ClearRules()
        {
            lock (AppRules)
                AppRules.Clear();
            if (Closed) {
                lock (AppFilterEventArgs)
                    AppFilterEventArgs.Clear();
            }
        }

        public event AppFilterEventDelegate AppFilterEvent;

        private void Destroy()
        {
            ApiCallDelegates.nf_free();
        }

        /// <summary>
        /// A new rule is stored with a lowercased name and Handled false; a rule whose name is
        /// already present is ignored, and the stored one stays unchanged.
        /// </summary>
        private void SetRule(AppRule item)
        {
            if (string.IsNullOrWhiteSpace(item.ProcessName))
                return;
            AppRule findResult = this.TryGetRule(item);
            if (findResult == null) {
                item.Handled = false;
                item.ProcessName = item.ProcessName.ToLower();
                lock (AppRules) {
                    AppRules.AddLast(item);
                }
            }
        }

        /// <summary>
        /// find rule by name
        /// </summary>
        /// <param name="rule">rule with name</param>
        /// <returns></returns>
        private AppRule TryGetRule(AppRule rule)
        {
            // Compares stored names exactly against the lowercased name, so it finds names stored
            // in lower case, as SetRule stores them.
            AppRule ruleFound;
            lock (AppRules) {
                ruleFound = AppRules.Where(x => x.ProcessName.Equals(rule.ProcessName.ToLower())).FirstOrDefault();
            }

            return ruleFound;
        }

        /// <summary>
        /// Keys are collected first and removed in a second pass, both under the lock, so no other
        /// locked section sees a partial removal.
        /// </summary>
        private void RemoveEventsForRule(AppRule rule)
        {
            var listOfKeys = new LinkedList<String>();
            lock (AppFilterEventArgs) {
                Parallel.ForEach(AppFilterEventArgs, x => {
                    // Names are compared ignoring case, whatever the case of either name.
                    if (x.Value.ProcessName.Equals(rule.ProcessName, StringComparison.InvariantCultureIgnoreCase))
                        lock (listOfKeys) listOfKeys.AddLast(x.Key);
                });
                Parallel.ForEach(listOfKeys, x => {
                        AppFilterEventArgs.TryRemove(x, out _);
                    }
                );
            }
        }

        /// <summary>
        /// Only TCP entries hold a driver request: each is completed with NF_ALLOW and then closed.
        /// Afterwards all entries, UDP included, are dropped and the driver rules deleted.
        /// </summary>
        private void CloseExistingConnections()
        {
            lock (AppFilterEventArgs) {
                Parallel.ForEach(AppFilterEventArgs, item => {
                    if (item.Value.Protocol != Protocol.Tcp)
                        return;
                    NF_TCP_CONN_INFO connectionInfo = item.Value.TcpConnInfo;
                    connectionInfo.filteringFlag = (uint) NF_FILTERING_FLAG.NF_ALLOW;
                    ApiCallDelegates.nf_completeTCPConnectRequest(item.Value.EndpointId, ref connectionInfo);
                    ApiCallDelegates.nf_tcpClose(item.Value.EndpointId);
                });
                AppFilterEventArgs.Clear();
            }
            ApiCallDelegates.nf_deleteRules();
        }

        /// <summary>
        /// Events of the connections already seen
        /// Key : "T" or "U" and the EndpointId (GetConnectionDictionaryEntry)
        /// Value : the connection's event
        /// </summary>
        public static ConcurrentDictionary<string, AppFilterEventArg> AppFilterEventArgs { get; } = new ConcurrentDictionary<string, AppFilterEventArg>();
    }
}
