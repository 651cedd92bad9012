namespace ZentaVik.FilterApi.AppFilter {
    using ZentaVik.FilterApi.Api;
    using System;

    /// <summary>
    /// Clone is shallow: the copy shares the address arrays of the connection info structs;
    /// every other member is a value type or an immutable string.
    /// </summary>
    [Serializable]
    public class AppFilterEventArg : ICloneable {
        public ulong EndpointId { get; set; }
        public NF_UDP_CONN_INFO UdpConnInfo { get; set; }
        public NF_TCP_CONN_INFO TcpConnInfo { get; set; }
        public Protocol Protocol { get; set; }
        public uint Pid { get; set; }
        public string ProcessName { get; set; }
        public ActionType ActionType { get; set; }
        /// <summary>
        /// IsHandled is only set, to false, when the event is made; IsFired tells later requests a
        /// prompt is already out.
        /// </summary>
        public bool IsHandled { get; set; }
        public bool IsFired { get; set; }
        public bool IsUdp { get; set; }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
