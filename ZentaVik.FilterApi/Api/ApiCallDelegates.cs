/*
 * Holds one delegate per native filter API entry point and binds all of them once, in the static
 * constructor, before the class is first used. It picks X64 or X86 and, for each static field
 * here, binds the static method of the same name on that type to a delegate of the field's type.
 * Callers then invoke the fields directly.
 */
using System;
using System.Security;
using ZentaVik.FilterApi.Helpers;

namespace ZentaVik.FilterApi.Api
{
    public static class ApiCallDelegates
    {
        /// <summary>
        /// The static constructor binds each field by name, so every field name must equal a static
        /// method name on both X64 and X86, and the field's delegate type must fit that method's
        /// signature.
        /// </summary>
        public static NfInitDelegate nf_init;
        public static NfFreeDelegate nf_free;
        public static NfRegisterDriverDelegate nf_registerDriver;

        public static NfUnRegisterDriverDelegate nf_unRegisterDriver;
        public static NfTcpSetConnectionStateDelegate nf_tcpSetConnectionState;
        public static NfTcpPostSendDelegate nf_tcpPostSend;
        public static NfTcpPostReceiveDelegate nf_tcpPostReceive;
        public static NfTcpCloseDelegate nf_tcpClose;
        public static NfUdpSetConnectionStateDelegate nf_udpSetConnectionState;
        public static NfUdpPostSendDelegate nf_udpPostSend;
        public static NfUdpPostReceiveDelegate nf_udpPostReceive;
        public static NfAddRuleDelegate nf_addRule;
        public static NfDeleteRulesDelegate nf_deleteRules;
        public static NfSetTcpTimeoutDelegate nf_setTCPTimeout;
        public static NfTcpDisableFilteringDelegate nf_tcpDisableFiltering;
        public static NfUdpDisableFilteringDelegate nf_udpDisableFiltering;
        public static NfTcpIsProxyDelegate nf_tcpIsProxy;
        public static NfSetOptionsDelegate nf_setOptions;
        public static NfCompleteTcpConnectRequestDelegate nf_completeTCPConnectRequest;
        public static NfCompleteUdpConnectRequestDelegate nf_completeUDPConnectRequest;
        
        public static NfGetTcpConnInfoDelegate nf_getTCPConnInfo;
        public static NfGetUdpConnInfoDelegate nf_getUDPConnInfo;
        public static NfGetProcessNameWDelegate nf_getProcessNameW;
        public static NfGetProcessNameFromKernelDelegate nf_getProcessNameFromKernel;
        public static NfAdjustProcessPriviledgesDelegate nf_adjustProcessPriviledges;

        static ApiCallDelegates()
        {
            // The choice follows the bitness of the running process, not the OS bitness.
            var type = Environment.Is64BitProcess ? typeof (X64) : typeof (X86);

            // NonPublic is included, so every static field in this class is bound, including any
            // private one added later; each needs a same-named method of a compatible signature.
            var fields = typeof (ApiCallDelegates).GetFields(
                System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic
            );

            foreach (var field in fields)
            {
                var method = type.GetMethod(
                    field.Name,
                    System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic
                );
                // If GetMethod finds no method, it returns null and CreateDelegate throws. Because
                // this runs in a static constructor, that failure surfaces as a
                // TypeInitializationException on first use of ApiCallDelegates.
                field.SetValue(null, Delegate.CreateDelegate(field.FieldType, method));
            }
        }        
    }
}
