/*
 * Serializable URL filtering configuration: a list of rules, each pairing address masks, a port
 * and a protocol with an action, a URL name and bookkeeping fields.
 */
using System;

#pragma warning disable 1591 // Missing XML comment for publicly visible type or member 'XXX'

namespace ZentaVik.FilterApi.NetFilterInterface
{
    using System.Collections.Generic;

    using ZentaVik.FilterApi.Api;
    using ZentaVik.FilterApi.Helpers;

    [Serializable]
    public class UrlConfigObject
    {
        public List<UrlRule> Rules { get; set; }
    }

    [Serializable]
    public class UrlRule
    {
        /// <summary>
        /// The setter is private and the constructor creates the list, so Ips is not null after
        /// construction and callers add entries to it.
        /// </summary>
        public List<IpAddressWithMask> Ips { get; private set; }

        public ushort Port { get; set; }

        public Protocol Protocol { get; set; }

        public ActionType ActionType { get; set; }

        public string UrlName { get; set; }

        public int Weight { get; set; }

        public int CountOnce { get; set; }

        public bool Handled { get; set; }

        public UrlRule()
        {
            this.Ips = new List<IpAddressWithMask>();
        }
    }
}
