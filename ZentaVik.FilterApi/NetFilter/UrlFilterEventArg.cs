/*
 * A serializable record for one URL-filtering event. It carries the endpoint, the connection info,
 * the host, the chosen action and optional redirect target, plus flags tracking whether the event
 * was fired and handled.
 */
using System;

#pragma warning disable 1591 // Missing XML comment for publicly visible type or member 'XXX'

namespace ZentaVik.FilterApi.NetFilter
{
    using System.Net.Sockets;

    using ZentaVik.FilterApi.Api;
    using ZentaVik.FilterApi.FilterDriverTool;
    using ZentaVik.FilterApi.Helpers;

    using ZalbeLio.Helpers;

    [Serializable]
    public class UrlFilterEventArg
    {
        public ulong EndpointId { get; set; }

        public NF_TCP_CONN_INFO TcpConnInfo { get; set; }

        public PFObject PfObject { get; set; }

        public string Host { get; set; }

        public string RedirectTo { get; set; }
        public ActionType ActionType { get; set; }

        public bool IsHandled { get; set; }

        public bool IsFired { get; set; }
    }
}
