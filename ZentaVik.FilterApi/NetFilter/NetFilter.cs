/*
 * Controls the lifetime of the packet and protocol filter libraries and owns the three rule lists
 * that the HTTP callbacks match against. Start initialises PF with this object as its event sink,
 * then NF with PF's handler, sets the TCP timeout and adds the base TCP rule. Stop deletes the NF
 * rules, frees NF and then PF, and empties the lists. SetRules and AddRule fill the lists through
 * SetRule. The Allow and Block overloads move a rule between lists and update cached event
 * arguments through OnUpdateNetFilterEvent. List changes share one lock object with the matching
 * code.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ZentaVik.FilterApi.Api;
using ZentaVik.FilterApi.Helpers;
using ZentaVik.FilterApi.NetFilterInterface;
// ReSharper disable once ExcessiveIndentation

namespace ZentaVik.FilterApi.NetFilter
{
    public partial class NetFilter : PFEventsDefault, IZentaVikNetFilter
    {
        /// <summary>
        /// Static, so every NetFilter instance shares it. The HTTP filter adds redirect events
        /// here, UpdateUrlFilter removes them, and Start empties it.
        /// </summary>
        internal static List<UrlFilterEventArg> UrlFilterEventArgs { get; } = new List<UrlFilterEventArg>();

        #region Properties
        /// <summary>
        /// Set only by Stop. When true, the HTTP and connect callbacks return at once; Stop() with
        /// the default argument leaves it false.
        /// </summary>
        private bool Closed { get; set; }
        /// <summary>
        /// SetRedirectUri must set both URIs before any block or ask match, because the redirect
        /// code calls ToString on them.
        /// </summary>
        private Uri RedirectBlockUri { get; set; }
        private Uri RedirectAskUri { get; set; }
        /// <summary>
        /// Matched in list order, first hit wins. Allow and Block move entries between these three
        /// lists.
        /// </summary>
        public List<UrlRule> AllowUrls { get; } = new List<UrlRule>();
        public List<UrlRule> BlockUrls { get; } = new List<UrlRule>();
        public List<UrlRule> AskUrls { get; } = new List<UrlRule>();
        public bool UseWebServer { get; set; }
        #endregion

        #region Private members
        /// <summary>
        /// Guards changes to the rule lists and lookups in UrlFilterEventArgs.
        /// </summary>
        private readonly object _nonStaticLockObject = new object();
        /// <summary>
        /// Set by SetRules. AddRule will not run until it is set, and it appends new rules here.
        /// </summary>
        private UrlConfigObject UrlConfig { get; set; }
        #endregion

        #region Public methods

        /// <summary>
        /// useWebServer decides whether ask-mode redirects carry the blocked URL as a query
        /// parameter.
        /// </summary>
        public NetFilter(bool useWebServer = true)
        {
            UseWebServer = useWebServer;
        }

        /// <summary>
        /// Starts the Network Filtering
        /// </summary>
        public void Start()
        {
            // If PF init fails, nothing has been started and the method throws.
            if (!PFAPI.pf_init(this, AppDomain.CurrentDomain.BaseDirectory))
            {
                throw new FilterException(ReturnCode.FailNetStart, $"{GetType().Name}.{MethodBase.GetCurrentMethod().Name} PF init failed!");
            }

            try
            {
                // The driver name is passed as shown, together with PF's handler, so NF events
                // reach PF, which calls back into this object. The FilterException thrown on a
                // non-success status is itself caught below, so PF is freed and the error arrives
                // wrapped a second time.
                if (ApiCallDelegates.nf_init("cgnetfilter1521", PFAPI.pf_getNFEventHandler()) != NF_STATUS.NF_STATUS_SUCCESS)
                {
                    throw new FilterException(ReturnCode.FailNetStart, $"{GetType().Name}.{MethodBase.GetCurrentMethod().Name} NF init failed!");
                }
            }
            catch (Exception ex)
            {
                PFAPI.pf_free();
                throw new FilterException(ReturnCode.FailNetStart,
                    $"{GetType().Name}.{MethodBase.GetCurrentMethod().Name} NF init failed!", ex);
            }

            try
            {
                // A failure here throws without freeing NF or PF.
                ApiCallDelegates.nf_setTCPTimeout(0);
            }
            catch (Exception ex)
            {
                throw new FilterException(ReturnCode.FailNetStart,
                    $"{GetType().Name}.{MethodBase.GetCurrentMethod().Name} NF set TCP timeout failed!", ex);
            }

            // Cached events from an earlier run are dropped before the base rule is added.
            if (UrlFilterEventArgs.Count > 0)
            {
                UrlFilterEventArgs.Clear();
            }
            SetBaseRules();
        }

        /// <summary>
        /// Stop the Network Filtering
        /// </summary>
        /// <param name="isClosed"></param>
        public void Stop(bool isClosed = false)
        {
            // Closed is set first so callbacks stop acting. Then the NF rules are deleted, both
            // libraries are freed and the lists are emptied.
            Closed = isClosed;
            CloseExistingConnections();
            Destroy();
            ClearRules();
        }

        /// <summary>
        /// Set filter rules
        /// </summary>
        /// <param name="urlConfig"></param>
        /// <exception cref="Exception"></exception>
        public void SetRules(UrlConfigObject urlConfig)
        {
            // Replaces all rules: the lists are cleared, then each configured rule goes through
            // SetRule, which skips blank names and names already covered.
            if (urlConfig == null)
            {
                throw new FilterException(ReturnCode.FailNetSetrules, $"{GetType().Name}.{MethodBase.GetCurrentMethod().Name} param is null!");
            }

            ClearRules();
            UrlConfig = urlConfig;
            foreach (var rule in urlConfig.Rules)
            {
                SetRule(rule);
            }
        }

        /// <summary>
        /// Add new rule to filter
        /// </summary>
        /// <param name="rule"></param>
        public void AddRule(UrlRule rule)
        {
            // Requires SetRules to have run. The new rule is dropped if a configured name at least
            // as long contains it, or if DeepCompare finds an overlap with a shorter name.
            // Example: existing "a.com", new "a.com/x/y": DeepCompare cuts the new name to
            // "a.com/x", which contains "a.com", so nothing is added. The scan of UrlConfig.Rules
            // runs outside the lock.
            if (UrlConfig == null || rule == null)
            {
                throw new FilterException(ReturnCode.FailNetAddRule,
                    $"{GetType().Name}.{MethodBase.GetCurrentMethod().Name} param or url config is null!");
            }

            foreach (var item in UrlConfig.Rules)
            {
                if (item.UrlName.Length >= rule.UrlName.Length)
                {
                    if (!item.UrlName.Contains(rule.UrlName)) continue;
                    return;
                }
                if (DeepCompare(item.UrlName, rule.UrlName)) return;
            }

            lock (_nonStaticLockObject)
            {
                UrlConfig.Rules.Add(rule);
            }

            SetRule(rule);
        }

        /// <summary>
        /// Set redirect URI. Block Mode -> Block Page Uri; Ask Mode -> Warning Page Uri
        /// </summary>
        /// <param name="redirectAskUri"></param>
        /// <param name="redirectBlockUri"></param>
        /// <exception cref="Exception"></exception>
        public void SetRedirectUri(Uri redirectAskUri, Uri redirectBlockUri)
        {
            // The ask URI is checked and stored before the block URI, so a malformed block URI
            // throws after the ask URI has already been replaced.
            if (redirectAskUri.IsWellFormedOriginalString())
            {
                RedirectAskUri = redirectAskUri;
            }
            else
            {
                throw new FilterException(ReturnCode.FailNetSetRedirectUri,
                    $"{GetType().Name}.{MethodBase.GetCurrentMethod().Name} Redirect URI for Ask-Mode is NOT well-formed!");
            }
            if (redirectBlockUri.IsWellFormedOriginalString())
            {
                RedirectBlockUri = redirectBlockUri;
            }
            else
            {
                throw new FilterException(ReturnCode.FailNetSetRedirectUri,
                    $"{GetType().Name}.{MethodBase.GetCurrentMethod().Name} Redirect URI for Block-Mode is NOT well-formed!");
            }
        }

        /// <summary>
        /// Promote to allow
        /// </summary>
        /// <param name="id"></param>
        /// <param name="originHost"></param>
        /// <param name="isOnce"></param>
        /// <exception cref="Exception"></exception>
        public void Allow(ulong id, string originHost, bool isOnce = false)
        {
            // Collects the cached events for this endpoint whose host equals originHost, ignoring
            // case. It then looks for a matching rule in the ask list first and the block list
            // second, and moves the rule found to the allow list with action Allow. isOnce sets
            // CountOnce to 1, and the cached events are then updated. A host matching neither
            // list, even one that is already allowed, throws.
            List<UrlFilterEventArg> filters;
                        lock (_nonStaticLockObject)
            {
                filters = UrlFilterEventArgs.FindAll(x => x.EndpointId == id && x.Host.ToLower().Equals(originHost.ToLower()));
            }

            // The lookup goes through IsUrlInRules, so a longer originHost matches any rule name
            // it contains.
            var rule = FindUrlInRules(originHost.ToLower(), ActionType.Ask);
            if (rule != null)
            {
                lock (_nonStaticLockObject)
                {
                    AskUrls.Remove(rule);
                }

                if (isOnce)
                {
                    rule.CountOnce = 1;
                }

                rule.ActionType = ActionType.Allow;
                lock (_nonStaticLockObject)
                {
                    AllowUrls.Add(rule);
                }

                if (filters.Count > 0)
                {
                    UpdateUrlFilter(filters, originHost, ActionType.Allow);
                }
            }
            else
            {
                rule = FindUrlInRules(originHost.ToLower(), ActionType.Block);
                if (rule != null)
                {
                    lock (_nonStaticLockObject)
                    {
                        BlockUrls.Remove(rule);
                    }

                    if (isOnce)
                    {
                        rule.CountOnce = 1;
                    }

                    rule.ActionType = ActionType.Allow;
                    lock (_nonStaticLockObject)
                    {
                        AllowUrls.Add(rule);
                    }

                    if (filters.Count > 0)
                    {
                        UpdateUrlFilter(filters, originHost, ActionType.Allow);
                    }
                }
                else
                {
                    throw new FilterException(ReturnCode.FailNetAllow,
                        $"{GetType().Name}.{MethodBase.GetCurrentMethod().Name} Allow failed! No match rule!");
                }
            }
        }

        /// <summary>
        /// Promote to allow
        /// </summary>
        /// <param name="originHost"></param>
        /// <param name="isOnce"></param>
        /// <exception cref="Exception"></exception>
        public void Allow(string originHost, bool isOnce = false)
        {
            // Works like the endpoint overload, but takes cached events for the host from every
            // endpoint.
            List<UrlFilterEventArg> filters;
            lock (_nonStaticLockObject)
            {
                filters = UrlFilterEventArgs.FindAll(x => x.Host.ToLower().Equals(originHost.ToLower()));
            }

            var rule = FindUrlInRules(originHost.ToLower(), ActionType.Ask);
            if (rule != null)
            {
                lock (_nonStaticLockObject)
                {
                    AskUrls.Remove(rule);
                }

                if (isOnce)
                {
                    rule.CountOnce = 1;
                }

                rule.ActionType = ActionType.Allow;
                lock (_nonStaticLockObject)
                {
                    AllowUrls.Add(rule);
                }

                if (filters.Count > 0)
                {
                    UpdateUrlFilter(filters, originHost, ActionType.Allow);
                }
            }
            else
            {
                rule = FindUrlInRules(originHost.ToLower(), ActionType.Block);
                if (rule != null)
                {
                    lock (_nonStaticLockObject)
                    {
                        BlockUrls.Remove(rule);
                    }

                    if (isOnce)
                    {
                        rule.CountOnce = 1;
                    }

                    rule.ActionType = ActionType.Allow;
                    lock (_nonStaticLockObject)
                    {
                        AllowUrls.Add(rule);
                    }

                    if (filters.Count > 0)
                    {
                        UpdateUrlFilter(filters, originHost, ActionType.Allow);
                    }
                }
                else
                {
                    throw new FilterException(ReturnCode.FailNetAllow,
                        $"{GetType().Name}.{MethodBase.GetCurrentMethod().Name} Allow failed! No match rule!");
                }
            }
        }

        /// <summary>
        /// Block
        /// </summary>
        /// <param name="id"></param>
        /// <param name="originHost"></param>
        /// <param name="isOnce"></param>
        /// <exception cref="Exception"></exception>
        public void Block(ulong id, string originHost, bool isOnce = false)
        {
            // Mirror of Allow: it looks in the ask list and then the allow list, moves the rule to
            // the block list, and updates this endpoint's cached events with action Block. If
            // neither list matches, it throws.
            List<UrlFilterEventArg> filters;
            lock (_nonStaticLockObject)
            {
                filters = UrlFilterEventArgs.FindAll(x => x.EndpointId == id && x.Host.ToLower().Equals(originHost.ToLower()));
            }

            var rule = FindUrlInRules(originHost.ToLower(), ActionType.Ask);
            if (rule != null)
            {
                lock (_nonStaticLockObject)
                {
                    AskUrls.Remove(rule);
                }

                if (isOnce)
                {
                    rule.CountOnce = 1;
                }

                rule.ActionType = ActionType.Block;
                lock (_nonStaticLockObject)
                {
                    BlockUrls.Add(rule);
                }

                if (filters.Count > 0)
                {
                    UpdateUrlFilter(filters, originHost, ActionType.Block);
                }
            }
            else
            {
                rule = FindUrlInRules(originHost.ToLower(), ActionType.Allow);
                if (rule != null)
                {
                    lock (_nonStaticLockObject)
                    {
                        AllowUrls.Remove(rule);
                    }

                    if (isOnce)
                    {
                        rule.CountOnce = 1;
                    }

                    rule.ActionType = ActionType.Block;
                    lock (_nonStaticLockObject)
                    {
                        BlockUrls.Add(rule);
                    }

                    if (filters.Count > 0)
                    {
                        UpdateUrlFilter(filters, originHost, ActionType.Block);
                    }
                }
                else
                {
                    throw new FilterException(ReturnCode.FailNetAllow,
                        $"{GetType().Name}.{MethodBase.GetCurrentMethod().Name} Block failed! No match rule!");
                }
            }
        }

        /// <summary>
        /// Empties the allow, block and ask lists. The NF rules and the stored UrlConfig stay as
        /// they are.
        /// </summary>
        public void ClearRules()
        {
            ClearAllInternalRules();
        }
        #endregion

        #region Public Events
        /// <summary>
        /// NetFilterEvent is raised when a redirect is posted. OnUpdateNetFilterEvent is raised
        /// when Allow or Block changes a cached event.
        /// </summary>
        public event NetFilterEventDelegate NetFilterEvent;
        public event NetFilterEventDelegate OnUpdateNetFilterEvent;
        #endregion

        #region Private methods

        /// <summary>
        /// Destroy NF and PF
        /// </summary>
        private void Destroy()
        {
            // NF is freed before PF, the reverse of the order Start set them up in.
            ApiCallDelegates.nf_free();
            PFAPI.pf_free();
        }

        /// <summary>
        /// Skips blank names and names already covered by a rule in the list for the rule's action.
        /// Otherwise each address from GetIpAddresses is added as a masked entry unless already
        /// present, and the name is lowercased and normalised through ToUri. The rule then joins
        /// the list for its action; AllowOnce and any other action join no list.
        /// </summary>
        private void SetRule(UrlRule item)
        {
            if (string.IsNullOrWhiteSpace(item.UrlName)) return;

            // The coverage check runs on the name before lowercasing and normalisation.
            var rule = FindRuleOnAction(item);
            if (rule == null)
            {
                foreach (var ip in item.UrlName.GetIpAddresses())
                {
                    var ipMask = ip.ToIpAddressWithMask();
                    if (!item.Ips.Any(x => x.Ip.ToString().Equals(ip)))
                    {
                        item.Ips.Add(ipMask);
                    }
                }

                item.Handled = false;
                item.UrlName = item.UrlName.ToLower().ToUri().OriginalString;
                switch (item.ActionType)
                {
                    case ActionType.AllowOnce:
                        break;
                    case ActionType.Block:
                        lock (_nonStaticLockObject)
                        {
                            BlockUrls.Add(item);
                        }

                        break;
                    case ActionType.Allow:
                        lock (_nonStaticLockObject)
                        {
                            AllowUrls.Add(item);
                        }

                        break;
                    case ActionType.Ask:
                        lock (_nonStaticLockObject)
                        {
                            AskUrls.Add(item);
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Returns the first rule in the action's list whose name contains the given name. Any
        /// action other than Block, Allow or Ask returns null.
        /// </summary>
        private UrlRule FindRuleOnAction(UrlRule rule)
        {
            UrlRule item;
            switch (rule.ActionType)
            {
                case ActionType.Block:
                    lock (_nonStaticLockObject)
                    {
                        item = BlockUrls.Find(x => x.UrlName.Contains(rule.UrlName));
                    }

                    break;
                case ActionType.Allow:
                    lock (_nonStaticLockObject)
                    {
                        item = AllowUrls.Find(x => x.UrlName.Contains(rule.UrlName));
                    }

                    break;
                case ActionType.Ask:
                    lock (_nonStaticLockObject)
                    {
                        item = AskUrls.Find(x => x.UrlName.Contains(rule.UrlName));
                    }

                    break;
                default:
                    return null;
            }

            return item;
        }

        /// <summary>
        /// Checks ask, then block, then allow, and returns the first match or null.
        /// </summary>
        private UrlRule FindUrlInRules(string url)
        {
            UrlRule rule;

            IsUrlInRules(url, AskUrls, out rule);
            if (rule != null)
            {
                return rule;
            }

            IsUrlInRules(url, BlockUrls, out rule);
            if (rule != null)
            {
                return rule;
            }

            IsUrlInRules(url, AllowUrls, out rule);
            return rule;
        }

        /// <summary>
        /// Any action other than Ask or Block searches the allow list.
        /// </summary>
        private UrlRule FindUrlInRules(string url, ActionType action)
        {
            UrlRule rule;
            switch (action)
            {
                case ActionType.Ask:
                    IsUrlInRules(url, AskUrls, out rule);
                    return rule;
                case ActionType.Block:
                    IsUrlInRules(url, BlockUrls, out rule);
                    return rule;
                default:
                    IsUrlInRules(url, AllowUrls, out rule);
                    return rule;
            }
        }

        /// <summary>
        /// Each event gets the new action, with RedirectTo set to the origin host. It is reported
        /// through OnUpdateNetFilterEvent and then removed from the cache. filters is a separate
        /// list built by FindAll, so removing from UrlFilterEventArgs inside the loop does not
        /// disturb the iteration.
        /// </summary>
        private void UpdateUrlFilter(List<UrlFilterEventArg> filters, string origin, ActionType action)
        {
            if (filters.Count == 0) return;
            foreach (var filter in filters)
            {
                filter.ActionType = action;
                filter.RedirectTo = origin;
                OnUpdateNetFilterEvent?.Invoke(this, filter);
                // remove filter from warning cache
                lock (_nonStaticLockObject)
                {
                    UrlFilterEventArgs.Remove(filter);
                }
            }
        }

        private void CloseExistingConnections()
        {
            // Removes every NF rule, including the base rule added by Start.
            ApiCallDelegates.nf_deleteRules();
        }

        /// <summary>
        /// Clears the three lists without taking the lock.
        /// </summary>
        private void ClearAllInternalRules()
        {
            BlockUrls?.Clear();
            AllowUrls?.Clear();
            AskUrls?.Clear();
        }

        /// <summary>
        /// Drops the last '/' segment of the rule name and compares the rest with SmartCompare.
        /// Example: "a.com/x/y" becomes "a.com/x".
        /// </summary>
        private bool DeepCompare(string urlName, string ruleUrlName)
        {
            var lstIndexOf = ruleUrlName.LastIndexOf('/');
            var preUrlPath = lstIndexOf > -1 ? ruleUrlName.Substring(0, lstIndexOf) : ruleUrlName;
            return SmartCompare(urlName, preUrlPath);
        }

        /// <summary>
        /// True when the longer string contains the shorter. At equal length, urlName must contain
        /// ruleUrlName, which means the two are equal.
        /// </summary>
        private bool SmartCompare(string urlName, string ruleUrlName)
        {
            if (urlName.Length >= ruleUrlName.Length)
            {
                if (urlName.Contains(ruleUrlName)) return true;
            }
            else
            {
                if (ruleUrlName.Contains(urlName)) return true;
            }
            return false;
        }

        /// <summary>
        /// Keyed by endpoint id. tcpConnected writes an entry for outbound connections and
        /// tcpClosed removes it; event arguments fall back to a default value when the id is
        /// absent.
        /// </summary>
        private ConcurrentDictionary<ulong, NF_TCP_CONN_INFO> CurrentConnInfo { get; } = new ConcurrentDictionary<ulong, NF_TCP_CONN_INFO>();

        #endregion
    }
}
