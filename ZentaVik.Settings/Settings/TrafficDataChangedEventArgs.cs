using System;

namespace ZentaVik.Settings.Settings
{
    /// <summary>
    /// The traffic counters of the connection, bytes received and sent.
    /// </summary>
    public class TrafficDataChangedEventArgs : EventArgs
    {
        public ulong BytesReceived { get; set; }
        public ulong BytesSend { get; set; }
    }
}
