/*
 * Gives PFEvents callbacks default behaviour, so a handler only has to supply tcpConnected and
 * dataAvailable. The notification callbacks do nothing, and dataPartAvailable asks for full
 * filtering. The post and connection-state methods pass straight through to the ApiCallDelegates
 * functions with the same id. After each TCP post, the connection is also taken out of filtering
 * when PFAPI.pf_canDisableFiltering reports that it can be.
 */
using System;
using ZentaVik.FilterApi.Helpers;

namespace ZentaVik.FilterApi.Api
{
    public abstract class PFEventsDefault : PFEvents
    {
        public abstract void tcpConnected(ulong id, NF_TCP_CONN_INFO pConnInfo);
        public abstract void dataAvailable(ulong id, ref PFObject pObject);

        public virtual void threadStart()
        {
        }

        public virtual void threadEnd()
        {
        }

        public virtual void tcpConnectRequest(ulong id, ref NF_TCP_CONN_INFO pConnInfo)
        {
        }

        public virtual void tcpClosed(ulong id, NF_TCP_CONN_INFO pConnInfo)
        {
        }

        public virtual void udpCreated(ulong id, NF_UDP_CONN_INFO pConnInfo)
        {
        }

        public virtual void udpConnectRequest(ulong id, ref NF_UDP_CONN_REQUEST pConnReq)
        {
        }

        public virtual void udpClosed(ulong id, NF_UDP_CONN_INFO pConnInfo)
        {
        }

        /// <summary>
        /// Returning DPCR_FILTER sends each partial object on for full filtering rather than
        /// bypassing, blocking or waiting for more data. Override this to decide per part.
        /// </summary>
        public virtual PF_DATA_PART_CHECK_RESULT dataPartAvailable(ulong id, ref PFObject pObject)
        {
            return PF_DATA_PART_CHECK_RESULT.DPCR_FILTER;
        }

        public virtual NF_STATUS tcpPostSend(ulong id, IntPtr buf, int len)
        {
            //1. nf_tcpPostSend
            NF_STATUS status = ApiCallDelegates.nf_tcpPostSend(id, buf, len);

            //2. nf_tcpDisableFiltering
            if (PFAPI.pf_canDisableFiltering(id))
            {
                // Filtering is disabled only after the data has been posted, so the buffer just
                // posted is still delivered. The status of this call is ignored, and the post's
                // status is what gets returned.
                ApiCallDelegates.nf_tcpDisableFiltering(id);
            }

            return status;
        }

        public virtual NF_STATUS tcpPostReceive(ulong id, IntPtr buf, int len)
        {
            //1.nf_tcpPostReceive
            NF_STATUS status = ApiCallDelegates.nf_tcpPostReceive(id, buf, len);

            //2. nf_tcpDisableFiltering
            if (PFAPI.pf_canDisableFiltering(id))
            {
                ApiCallDelegates.nf_tcpDisableFiltering(id);
            }

            return status;
        }

        public virtual NF_STATUS tcpSetConnectionState(ulong id, int suspended)
        {
            return ApiCallDelegates.nf_tcpSetConnectionState(id, suspended);
        }

        /// <summary>
        /// The UDP methods pass options to the native call without optionsLen, because the delegate
        /// has no length parameter.
        /// </summary>
        public virtual NF_STATUS udpPostSend(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options,
            int optionsLen)
        {
            return ApiCallDelegates.nf_udpPostSend(id, remoteAddress, buf, len, options);
        }

        public virtual NF_STATUS udpPostReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options,
            int optionsLen)
        {
            return ApiCallDelegates.nf_udpPostReceive(id, remoteAddress, buf, len, options);
        }

        public virtual NF_STATUS udpSetConnectionState(ulong id, int suspended)
        {
            return ApiCallDelegates.nf_udpSetConnectionState(id, suspended);
        }
    }
}
