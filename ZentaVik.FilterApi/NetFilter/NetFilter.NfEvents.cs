/*
 * Handles the remaining NF callbacks. tcpConnectRequest lets proxy connections, and connections to
 * hosts named in allow rules, through without filtering. tcpClosed drops the stored connection
 * info, and tcpReceive and tcpSend forward only empty buffers. The thread, can-send, can-receive
 * and UDP callbacks do nothing.
 */
using System;
using System.Linq;
using ZentaVik.FilterApi.Api;
using ZentaVik.FilterApi.Helpers;
using ZentaVik.FilterApi.NetFilterInterface;

namespace ZentaVik.FilterApi.NetFilter
{
    public partial class NetFilter
    {
        #region NF pure functions

        public void threadStart()
        {
        }

        public void threadEnd()
        {
        }

        public void tcpConnectRequest(ulong id, ref NF_TCP_CONN_INFO pConnInfo)
        {
            if (Closed) return;
            // An empty hostname skips the allow-rule check, so only a proxy connection can pass
            // here. On a match, the filtering flag is cleared and the request is completed at
            // once; other requests are not touched here.
            var hostname = pConnInfo.GetIpAddress().GetHostname();
            if (ApiCallDelegates.nf_tcpIsProxy((uint)id) || (hostname.Length > 0 && AllowUrls.Any(x => x.UrlName.Contains(hostname))))
            {
                pConnInfo.filteringFlag = (uint)NF_FilteringFlag.NF_NONE;
                ApiCallDelegates.nf_completeTCPConnectRequest(id, ref pConnInfo);
            }
        }

        /// <summary>
        /// There is no Closed check here, so entries are removed even after Stop(true).
        /// </summary>
        public override void tcpClosed(ulong id, NF_TCP_CONN_INFO pConnInfo)
        {
            CurrentConnInfo.TryRemove(id, out _);
        }

        public void tcpReceive(ulong id, IntPtr buf, int len)
        {
            // Non-empty data returns without posting anything. Only an empty or null buffer is
            // passed on, always with length 0, and tcpSend does the same for sends.
            if (len != 0 && buf != IntPtr.Zero)
            {
                return;
            }
            ApiCallDelegates.nf_tcpPostReceive(id, buf, 0);
        }

        public void tcpSend(ulong id, IntPtr buf, int len)
        {
            if (len != 0 && buf != IntPtr.Zero)
            {
                return;
            }
            ApiCallDelegates.nf_tcpPostSend(id, buf, 0);
        }

        public void tcpCanReceive(ulong id)
        {
        }

        public void tcpCanSend(ulong id)
        {
        }

        public void udpCreated(ulong id, NF_UDP_CONN_INFO pConnInfo)
        {
        }

        public void udpConnectRequest(ulong id, ref NF_UDP_CONN_REQUEST pConnReq)
        {
        }

        public void udpClosed(ulong id, NF_UDP_CONN_INFO pConnInfo)
        {
        }

        public void udpReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options, int optionsLen)
        {
        }

        public void udpSend(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options, int optionsLen)
        {
        }

        public void udpCanReceive(ulong id)
        {
        }

        public void udpCanSend(ulong id)
        {
        }
        #endregion
    }

}
