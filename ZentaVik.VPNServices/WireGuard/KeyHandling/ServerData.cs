/*
 * Maps the JSON reply of the key-registration endpoint onto properties via snake_case names; any
 * field missing from the JSON keeps its default, null for strings and the list and 0 for the port.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZentaVik.VPNServices.WireGuard.KeyHandling
{
    public class ServerData
    {
        #region Public Properties

        [JsonProperty(PropertyName = "server_key")]
        public string ServerPublicKey { get; set; }

        [JsonProperty(PropertyName = "server_vip")]
        public string ServerVirtualIp { get; set; }

        [JsonProperty(PropertyName = "server_port")]
        public Int32 ServerPort { get; set; }

        [JsonProperty(PropertyName = "peer_ip")]
        public string PeerIp { get; set; }

        [JsonProperty(PropertyName = "dns_servers")]
        public List<string> DnsServers { get; set; }

        #endregion
    }
}
