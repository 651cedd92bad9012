using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ZentaVik.VPNServices.Components;

namespace ZalbeLio.Helpers
{
    public static partial class HelperFunctions
    {
        /// <summary>
        /// An address (with an optional /mask) as it is; a host name as the addresses it resolves
        /// to. A name that does not resolve gives an empty list.
        /// </summary>
        public static async Task<List<IpAddressWithMask>> ResolveIp(string aIpOrHost, bool ipv4Only)
        {
            var result = new List<IpAddressWithMask>();
            if (IpAddressWithMask.TryParse(aIpOrHost, out var address))
            {
                result.Add(address);
            }
            else
            {
                try
                {
                    result.AddRange((await Dns.GetHostAddressesAsync(aIpOrHost)).Select(ip => new IpAddressWithMask(ip)));
                }
                catch (Exception ex)
                {
                    LogException(ex, "ResolveIp " + aIpOrHost, false);
                }
            }
            return ipv4Only ? result.Where(ip => ip.Ip.AddressFamily == AddressFamily.InterNetwork).ToList() : result;
        }

        /// <summary>
        /// Resolves every entry at once; the addresses in the order of the entries.
        /// </summary>
        public static async Task<List<IpAddressWithMask>> ResolveIpParallel(IEnumerable<string> aIpOrHostList, bool ipv4Only)
        {
            var lists = await Task.WhenAll(aIpOrHostList.Select(ipOrHost => ResolveIp(ipOrHost, ipv4Only)));
            return lists.SelectMany(list => list).ToList();
        }
    }
}
