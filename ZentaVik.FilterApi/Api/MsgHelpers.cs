/*
 * Managed wrappers for native message objects and streams, plus a static forwarder for native
 * event callbacks. PFHeader stores name/value pairs and looks names up case-insensitively.
 * PFStream and PFObject wrap raw pointers and pass each call to PfCallDelegates; PFObject frees
 * its pointer only when it owns it. PFEventsFwd passes every callback to the single handler in
 * m_pEventHandler. It wraps native object pointers as non-owning PFObjects, so that handler must
 * be set before any callback arrives.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ZentaVik.FilterApi.Api
{
    /// <summary>
    /// Entries keep insertion order, and duplicate names are allowed because setting a value
    /// appends a pair instead of replacing one.
    /// </summary>
    public class PFHeader : List<KeyValuePair<string, string>>
    {
        public String this[String key]
        {
            get
            {
                // Both sides are lowercased with the invariant culture, and the first match in
                // list order wins: after Add("Host","a") and Add("host","b"), this["HOST"] returns
                // "a". A missing name returns null, and the key must not be null.
                String keyLower = key.ToLowerInvariant();
                foreach (var header in this)
                {
                    if (header.Key.ToLowerInvariant() == keyLower)
                    {
                        return header.Value;
                    }
                }
                return null;
            }
            set
            {
                // Assigning to an existing name adds a second pair: after this["X"]="1" and then
                // this["X"]="2", the getter still returns "1".
                base.Add(new KeyValuePair<string, string>(key, value));
            }
        }

        public void Add(String key, String value)
        {
            this[key] = value;
        }

        public void Remove(String key)
        {
            // Removes only the first case-insensitive match, so a name added twice needs two calls
            // to disappear.
            String keyLower = key.ToLowerInvariant();
            for (int i = 0; i < Count; ++i)
            {
                if (base[i].Key.ToLowerInvariant() == keyLower)
                {                    
                    RemoveAt(i);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Holds no ownership and has no Dispose, so it never frees the native stream it wraps.
    /// </summary>
    public class PFStream
    {
        private readonly IntPtr m_nativeObject;

        public PFStream(IntPtr nativeObject)
        {
            m_nativeObject = nativeObject;
        }

        public IntPtr getNativeObject()
        {
            return m_nativeObject;
        }
        public UInt64 seek(UInt64 offset, int origin)
        {
            return PfCallDelegates.PFStream_seek(m_nativeObject, offset, origin);
        }
        public UInt32 read(IntPtr buffer, UInt32 size)
        {
            return PfCallDelegates.PFStream_read(m_nativeObject, buffer, size);
        }
        public UInt32 write(IntPtr buffer, UInt32 size)
        {
            return PfCallDelegates.PFStream_write(m_nativeObject, buffer, size);
        }
        public UInt64 size()
        {
            return PfCallDelegates.PFStream_size(m_nativeObject);
        }
        public UInt64 copyTo(ref PFStream dstStream)
        {
            // dstStream is passed by ref but only read; the wrapper object the caller holds is not
            // replaced.
            return PfCallDelegates.PFStream_copyTo(m_nativeObject, dstStream.getNativeObject());
        }
        public UInt64 setEndOfStream()
        {
            return PfCallDelegates.PFStream_setEndOfStream(m_nativeObject);
        }
        public void reset()
        {
            PfCallDelegates.PFStream_reset(m_nativeObject);
        }
    }

    public class PFObject : IDisposable
    {
        /// <summary>
        /// True for objects this code created or got from clone/detach, false for objects borrowed
        /// in callbacks; it decides whether Dispose or the finalizer frees the native object.
        /// </summary>
        private readonly bool m_mustDelete;
        private bool m_disposed;

        private IntPtr m_nativeObject;

        public PFObject(IntPtr nativeObject, bool mustDelete)
        {
            m_nativeObject = nativeObject;
            m_mustDelete = mustDelete;
        }

        /// <summary>
        /// Dispose and free unmanaged resourcess
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~PFObject()
        {
            Dispose(false);
        }

        /// <summary>
        /// The finalizer and explicit Dispose take the same path because only an unmanaged pointer
        /// is held, and m_disposed stops a second free.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (m_mustDelete)
                {
                    // Free the unmanaged memory
                    free();
                }
                // Set m_disposed to true so that the unmanaged resources aren't disposed multiple times 
                m_disposed = true;
            }
        }

        public static PFObject create(PF_ObjectType type, int nStreams)
        {
            // The returned wrapper owns the new native object, so the caller should Dispose it.
            return new PFObject(PfCallDelegates.PFObject_create(type, nStreams), true);
        }

        public IntPtr getNativeObject()
        {
            return m_nativeObject;
        }

        public PF_ObjectType getType()
        {
            return (PF_ObjectType)PfCallDelegates.PFObject_getType(m_nativeObject);
        }

        public void setType(PF_ObjectType type)
        {
            PfCallDelegates.PFObject_setType(m_nativeObject, type);
        }

        public bool isReadOnly()
        {
            return PfCallDelegates.PFObject_isReadOnly(m_nativeObject) != 0;
        }

        public void setReadOnly(bool value)
        {
            PfCallDelegates.PFObject_setReadOnly(m_nativeObject, (value ? 1 : 0));
        }

        public int getStreamCount()
        {
            return PfCallDelegates.PFObject_getStreamCount(m_nativeObject);
        }

        public PFStream getStream(int index)
        {
            var nativeStream = PfCallDelegates.PFObject_getStream(m_nativeObject, index);
            // Returns null when the native call gives a zero pointer; the stream wrapper does not
            // own what it wraps.
            return (nativeStream != IntPtr.Zero) ? new PFStream(nativeStream) : null;
        }

        public void clear()
        {
            PfCallDelegates.PFObject_clear(m_nativeObject);
        }

        public PFObject clone()
        {
            var result = PfCallDelegates.PFObject_clone(m_nativeObject);
            // The clone is wrapped as owned, so disposing it frees the copy, not the original.
            return (result != IntPtr.Zero) ? new PFObject(result, true) : null;
        }

        public PFObject detach()
        {
            var result = PfCallDelegates.PFObject_detach(m_nativeObject);
            return (result != IntPtr.Zero) ? new PFObject(result, true) : null;
        }

        public void free()
        {
            // free does not check m_mustDelete. Zeroing the pointer afterwards makes later free or
            // Dispose calls do nothing.
            if (m_nativeObject != IntPtr.Zero)
            {
                PfCallDelegates.PFObject_free(m_nativeObject);
                m_nativeObject = IntPtr.Zero;
            }
        }
    }

    public class PFEventsFwd
    {
        /// <summary>
        /// One handler serves the whole process; every forwarder below calls through it without a
        /// null check.
        /// </summary>
        public static PFEvents m_pEventHandler;

        public static void threadStart()
        {
            m_pEventHandler.threadStart();
        }
        public static void threadEnd()
        {
            m_pEventHandler.threadEnd();
        }

        public static void tcpConnectRequest(UInt64 id, ref NF_TCP_CONN_INFO pConnInfo)
        {
            // pConnInfo is passed on by ref, so edits the handler makes are written back into this
            // parameter; tcpConnected, tcpClosed, udpCreated and udpClosed pass a copy instead.
            m_pEventHandler.tcpConnectRequest(id, ref pConnInfo);
        }

        public static void tcpConnected(UInt64 id, ref NF_TCP_CONN_INFO pConnInfo)
        {
            m_pEventHandler.tcpConnected(id, pConnInfo);
        }

        public static void tcpClosed(UInt64 id, ref NF_TCP_CONN_INFO pConnInfo)
        {
            m_pEventHandler.tcpClosed(id, pConnInfo);
        }

        public static void udpCreated(UInt64 id, ref NF_UDP_CONN_INFO pConnInfo)
        {
            m_pEventHandler.udpCreated(id, pConnInfo);
        }

        public static void udpConnectRequest(UInt64 id, ref NF_UDP_CONN_REQUEST pConnReq)
        {
            m_pEventHandler.udpConnectRequest(id, ref pConnReq);
        }

        public static void udpClosed(UInt64 id, ref NF_UDP_CONN_INFO pConnInfo)
        {
            m_pEventHandler.udpClosed(id, pConnInfo);
        }

        public static void dataAvailable(UInt64 id, IntPtr pObject)
        {
            // Wrapped with mustDelete false, so disposing or finalizing this wrapper never frees
            // the native object.
            PFObject obj = new PFObject(pObject, false);
            m_pEventHandler.dataAvailable(id, ref obj);
        }

        public static PF_DATA_PART_CHECK_RESULT dataPartAvailable(UInt64 id, IntPtr pObject)
        {
            PFObject obj = new PFObject(pObject, false);
            return m_pEventHandler.dataPartAvailable(id, ref obj);
        }

        public static NF_STATUS tcpPostSend(UInt64 id, IntPtr buf, Int32 len)
        {
            return m_pEventHandler.tcpPostSend(id, buf, len);
        }

        public static NF_STATUS tcpPostReceive(UInt64 id, IntPtr buf, Int32 len)
        {
            return m_pEventHandler.tcpPostReceive(id, buf, len);
        }

        public static NF_STATUS tcpSetConnectionState(UInt64 id, Int32 suspended)
        {
            return m_pEventHandler.tcpSetConnectionState(id, suspended);
        }

        public static NF_STATUS udpPostSend(UInt64 id, IntPtr remoteAddress, IntPtr buf, Int32 len, IntPtr options)
        {
            var opts = (NF_UDP_OPTIONS)Marshal.PtrToStructure(options, typeof(NF_UDP_OPTIONS));
            // The handler receives a length of 8 plus optionsLength from the marshalled struct;
            // for example, an optionsLength of 20 gives 28.
            var optionsRealLen = 8 + opts.optionsLength;
            return m_pEventHandler.udpPostSend(id, remoteAddress, buf, len, options, optionsRealLen);
        }

        public static NF_STATUS udpPostReceive(UInt64 id, IntPtr remoteAddress, IntPtr buf, Int32 len, IntPtr options)
        {
            var opts = (NF_UDP_OPTIONS)Marshal.PtrToStructure(options, typeof(NF_UDP_OPTIONS));
            var optionsRealLen = 8 + opts.optionsLength;
            return m_pEventHandler.udpPostReceive(id, remoteAddress, buf, len, options, optionsRealLen);
        }

        public static NF_STATUS udpSetConnectionState(UInt64 id, Int32 suspended)
        {
            return m_pEventHandler.udpSetConnectionState(id, suspended);
        }
    }
}
