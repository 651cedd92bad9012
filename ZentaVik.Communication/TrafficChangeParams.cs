/*
 * Holds received and sent byte counts as unsigned 64-bit values.
 */
using System;

namespace ZentaVik.Communication
{
    public class TrafficChangeParams
    {
        public UInt64 BytesReceived;
        public UInt64 BytesSend;
    }
}
