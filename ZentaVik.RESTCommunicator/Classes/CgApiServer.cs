using System;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZentaVik.Settings;

namespace ZentaVik.RESTCommunicator.Classes
{
    /// <summary>
    /// A VPN server as the API gives it: its addresses and the connections it offers.
    /// </summary>
    public class CgApiServer
    {
        public string Name { get; set; }
        public string Ip { get; set; }
        public string IpV6 { get; set; }
        public CgApiConfiguration[] Configurations { get; set; } = new CgApiConfiguration[0];

        /// <summary>
        /// Loads the server's configurations from the API at the LoginServer setting (https unless
        /// the setting names a scheme): GET servers/{Name} gives the server's record.
        /// </summary>
        public async Task Fetch()
        {
            var api = SettingsHolder.Settings.LoginServer;
            if (!api.Contains("://"))
            {
                api = "https://" + api;
            }
            using (var client = new WebClient())
            {
                var json = await client.DownloadStringTaskAsync(new Uri(api.TrimEnd('/') + "/servers/" + Uri.EscapeDataString(Name)));
                Configurations = JsonConvert.DeserializeObject<CgApiServer>(json).Configurations;
            }
        }
    }
}
