using System;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using ZentaVik.FilterApi.Helpers;
using Microsoft.Win32;

#pragma warning disable 1591

namespace ZentaVik.FilterApi.Api
{
    #region NF DELEGATES

    /// <summary>
    /// Each delegate must match the signature of the method it is bound to. NF_STATUS results are 0
    /// on success and negative on failure.
    /// </summary>
    public delegate NF_STATUS NfAddRuleDelegate(ref NF_RULE pRule, int toHead);
    public delegate void NfAdjustProcessPriviledgesDelegate();
    /// <summary>
    /// ref lets the callee fill in or change the connection info the caller passes.
    /// </summary>
    public delegate NF_STATUS NfCompleteTcpConnectRequestDelegate(ulong id, ref NF_TCP_CONN_INFO pConnInfo);
    public delegate NF_STATUS NfCompleteUdpConnectRequestDelegate(ulong id, ref NF_UDP_CONN_REQUEST pConnInfo);
    public delegate NF_STATUS NfDeleteRulesDelegate();
    public delegate void NfFreeDelegate();
    public delegate bool NfGetProcessNameFromKernelDelegate(uint processId, IntPtr buf, int len);
    public delegate bool NfGetProcessNameWDelegate(uint processId, IntPtr buf, int len);
    public delegate NF_STATUS NfGetTcpConnInfoDelegate(ulong id, ref NF_TCP_CONN_INFO pConnInfo);
    public delegate NF_STATUS NfGetUdpConnInfoDelegate(ulong id, ref NF_UDP_CONN_INFO pConnInfo);
    public delegate NF_STATUS NfInitDelegate(string driverName, IntPtr pHandler);
    public delegate NF_STATUS NfRegisterDriverDelegate(string driverName);
    public delegate void NfSetOptionsDelegate(uint nThreads, uint flags);
    public delegate uint NfSetTcpTimeoutDelegate(uint timeout);
    public delegate NF_STATUS NfTcpCloseDelegate(ulong id);
    public delegate NF_STATUS NfTcpDisableFilteringDelegate(ulong id);
    public delegate bool NfTcpIsProxyDelegate(uint processId);
    public delegate NF_STATUS NfTcpPostReceiveDelegate(ulong id, IntPtr buf, int len);
    public delegate NF_STATUS NfTcpPostSendDelegate(ulong id, IntPtr buf, int len);
    public delegate NF_STATUS NfTcpSetConnectionStateDelegate(ulong id, int suspended);
    public delegate NF_STATUS NfUdpDisableFilteringDelegate(ulong id);
    /// <summary>
    /// The UDP post calls take the options pointer with no length, so the optionsLen passed to the
    /// event handlers is not used here.
    /// </summary>
    public delegate NF_STATUS NfUdpPostReceiveDelegate(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options);
    public delegate NF_STATUS NfUdpPostSendDelegate(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options);
    public delegate NF_STATUS NfUdpSetConnectionStateDelegate(ulong id, int suspended);
    public delegate NF_STATUS NfUnRegisterDriverDelegate(string driverName);

    #endregion NF DELEGATES

    /// <summary>
    /// low level api provided by netfilter, mapped WRT signatures in PF_dll_api.h
    /// using latter may cause unpredictable behaviour.
    /// </summary>
    internal static class PfCallDelegates
    {
        #region DELEGATES

        #region functions in PF_dll_api.h

        /// <summary>
        /// provided by Wrapper.cpp / Wrapper.dll
        /// </summary>
        internal static PfInitDelegate pfc_init;
        /// <summary>
        /// provided by Wrapper.cpp / Wrapper.dll
        /// </summary>
        internal static PfFreeDelegate pfc_free;
        /// <summary>
        /// provided by Wrapper.cpp / Wrapper.dll
        /// </summary>
        internal static PfGetNfEventHandlerDelegate pfc_getNFEventHandler;
        /// <summary>
        /// provided by Wrapper.cpp / Wrapper.dll
        /// </summary>
        internal static PfPostObjectDelegate pfc_postObject;
        /// <summary>
        /// provided by Wrapper.cpp / Wrapper.dll
        /// </summary>
        internal static PfAddFilterDelegate pfc_addFilter;
        /// <summary>
        /// provided by Wrapper.cpp / Wrapper.dll
        /// </summary>
        internal static PfDeleteFilterDelegate pfc_deleteFilter;
        /// <summary>
        /// provided by Wrapper.cpp / Wrapper.dll
        /// </summary>
        internal static PfGetFilterCountDelegate pfc_getFilterCount;
        /// <summary>
        /// provided by Wrapper.cpp / Wrapper.dll
        /// </summary>
        internal static PfIsFilterActiveDelegate pfc_isFilterActive;
        /// <summary>
        /// provided by Wrapper.cpp / Wrapper.dll
        /// </summary>
        internal static PfCanDisableFilteringDelegate pfc_canDisableFiltering;
        /// <summary>
        /// provided by Wrapper.cpp / Wrapper.dll
        /// </summary>
        internal static PfSetRootSslCertSubjectDelegate pfc_setRootSSLCertSubject;
        /// <summary>
        /// provided by Wrapper.cpp / Wrapper.dll
        /// </summary>
        internal static PfSetRootSslCertImportFlagsDelegate pfc_setRootSSLCertImportFlags;

        #region functions mapped in Wrapper.cpp to their members already existing in NF

        /// <summary>
        /// PF calls PFHeaderField::getName
        /// </summary>
        internal static PfHeaderFieldGetNameDelegate PFHeaderField_getName;
        /// <summary>
        /// PF calls PFHeaderField::getValue
        /// </summary>
        internal static PfHeaderFieldGetValueDelegate PFHeaderField_getValue;
        /// <summary>
        /// PF calls PFHeader::create
        /// </summary>
        internal static PfHeaderCreateDelegate PFHeader_create;
        /// <summary>
        /// PF calls PFHeader::free
        /// </summary>
        internal static PfHeaderFreeDelegate PFHeader_free;
        /// <summary>
        /// PF calls PFHeader::addField
        /// </summary>
        internal static PfHeaderAddFieldDelegate PFHeader_addField;
        /// <summary>
        /// PF calls PFHeader::removeFields
        /// </summary>
        internal static PfHeaderRemoveFieldsDelegate PFHeader_removeFields;
        /// <summary>
        /// PF calls PFHeader::clear
        /// </summary>
        internal static PfHeaderClearDelegate PFHeader_clear;
        /// <summary>
        /// PF calls PFHeader::size
        /// </summary>
        internal static PfHeaderSizeDelegate PFHeader_size;
        /// <summary>
        /// PF calls PFHeader::getField
        /// </summary>
        internal static PfHeaderGetFieldDelegate PFHeader_getField;

        /// <summary>
        /// PF calls header readHeader
        /// </summary>
        internal static PfReadHeaderDelegate pfc_readHeader;

        /// <summary>
        /// PF calls header writeHeader
        /// </summary>
        internal static PfWriteHeaderDelegate pfc_writeHeader;

        /// <summary>
        /// PF calls getProcessOwnerW
        /// </summary>
        internal static PfGetProcessOwnerWDelegate pfc_getProcessOwnerW;
        /// <summary>
        /// PF calls unzipStream
        /// </summary>
        internal static PfUnzipStreamDelegate pfc_unzipStream;
        /// <summary>
        /// PF calls PFStream::seek
        /// </summary>
        internal static PfStreamSeekDelegate PFStream_seek;
        /// <summary>
        /// PF calls PFStream::read
        /// </summary>
        internal static PfStreamReadDelegate PFStream_read;
        /// <summary>
        /// PF calls PFStream::write
        /// </summary>
        internal static PfStreamWriteDelegate PFStream_write;
        /// <summary>
        /// PF calls PFStream::size
        /// </summary>
        internal static PfStreamSizeDelegate PFStream_size;
        /// <summary>
        /// PF calls PFStream::copyTo
        /// </summary>
        internal static PfStreamCopyToDelegate PFStream_copyTo;
        /// <summary>
        /// PF calls PFStream::setEndOfStream
        /// </summary>
        internal static PfStreamSetEndOfStreamDelegate PFStream_setEndOfStream;
        /// <summary>
        /// PF calls PFStream::reset
        /// </summary>
        internal static PfStreamResetDelegate PFStream_reset;

        /// <summary>
        /// PF calls PFObject::create
        /// </summary>
        internal static PfObjectCreateDelegate PFObject_create;
        /// <summary>
        /// PF calls PFObject::getType
        /// </summary>
        internal static PfObjectGetTypeDelegate PFObject_getType;
        /// <summary>
        /// PF calls PFObject::setType
        /// </summary>
        internal static PfObjectSetTypeDelegate PFObject_setType;
        /// <summary>
        /// PF calls PFObject::isReadOnly
        /// </summary>
        internal static PfObjectIsReadOnlyDelegate PFObject_isReadOnly;
        /// <summary>
        /// PF calls PFObject::setReadOnly
        /// </summary>
        internal static PfObjectSetReadOnlyDelegate PFObject_setReadOnly;
        /// <summary>
        /// PF calls PFObject::getStreamCount
        /// </summary>
        internal static PfObjectGetStreamCountDelegate PFObject_getStreamCount;
        /// <summary>
        /// PF calls PFObject::getStream
        /// </summary>
        internal static PfObjectGetStreamDelegate PFObject_getStream;
        /// <summary>
        /// PF calls PFObject::clear
        /// </summary>
        internal static PfObjectClearDelegate PFObject_clear;
        /// <summary>
        /// PF calls PFObject::clone
        /// </summary>
        internal static PfObjectCloneDelegate PFObject_clone;
        /// <summary>
        /// PF calls PFObject::detach
        /// </summary>
        internal static PfObjectDetachDelegate PFObject_detach;
        /// <summary>
        /// PF calls PFObject::free
        /// </summary>
        internal static PfObjectFreeDelegate PFObject_free;

        /// <summary>
        /// Initialize delegates
        /// </summary>
        static PfCallDelegates()
        {
            // This runs once, on first use of the class. The binding follows the bitness of the
            // running process, and every field is bound against the same class.
            var dllType = Environment.Is64BitProcess ? typeof(PFx64) : typeof(PFx86);

            // Every static field of this class is treated as a delegate slot. A field that is not
            // a delegate type fails CreateDelegate and stays unset.
            var fields =
                typeof(PfCallDelegates).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

            foreach (var fieldInfo in fields)
            {
                MethodInfo method = null;

                // Failures are handled per field, so a missing method leaves only that field null.
                // Without this, the static constructor would abort, and every later use of the
                // class would throw TypeInitializationException.
                try
                {
                    // The field name must match a static method name on the chosen class exactly.
                    // Renaming either side silently leaves the field null, and a later call
                    // through it throws NullReferenceException. GetMethod returns null when
                    // nothing matches and throws AmbiguousMatchException when there are overloads;
                    // both cases end in the catch.
                    method = dllType.GetMethod(fieldInfo.Name,
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    // This throws when the method is null or its signature does not fit the
                    // field's delegate type; the field then keeps null.
                    var del = Delegate.CreateDelegate(fieldInfo.FieldType, method);

                    // The target is null because both the field and the method are static.
                    fieldInfo.SetValue(null, del);
                }
                catch (Exception)
                {
                    //one of the methods may be missing
                    //do nothing
                }
            }
        }

        #endregion functions mapped in Wrapper.cpp to their members already existing in NF

        #endregion functions in PF_dll_api.h

        #endregion DELEGATES
    }
}
