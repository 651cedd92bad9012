namespace ZentaVik.RESTCommunicator.Classes
{
    /// <summary>
    /// One way to connect to a server: its type ("openvpn", "openvpn_tcp", "L2TP", "IPSec"), its
    /// default port and further ports as a comma separated list (none when empty).
    /// </summary>
    public class CgApiConfiguration
    {
        public string Type { get; set; }
        public int? Port { get; set; }
        public string PortRange { get; set; } = string.Empty;
    }
}
