namespace ZentaVik.FilterApi.AppFilter {
    using ZentaVik.FilterApi.Api;
    using ZentaVik.FilterApi.Helpers;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;

    /// <summary>
    /// Conversion helpers for addresses, hostnames, URIs and process names.
    /// </summary>
    internal static class Extensions {
        /// <summary>
        /// Copies the TCP connection's fields into a rule that matches that connection. NF_RULE is
        /// a struct, so the caller must use the returned copy.
        /// </summary>
        public static NF_RULE CopyTcpConnectionInfo(this NF_RULE rule, NF_TCP_CONN_INFO connInfo)
        {
            rule.direction = connInfo.direction;
            rule.filteringFlag = connInfo.filteringFlag;
            rule.processId = connInfo.processId;
            rule.ip_family = connInfo.ip_family;
            rule.localIpAddress = connInfo.localAddress;
            rule.remoteIpAddress = connInfo.remoteAddress;
            return rule;
        }
        /// <summary>
        /// Append IEnumerable tails
        /// </summary>
        /// <typeparam name="T">Result tema</typeparam>
        /// <param name="source">IEnumerable</param>
        /// <param name="tail">Elements to append to source</param>
        /// <returns>Combine IEnumerables</returns>
        public static IEnumerable<T> Append<T>(this IEnumerable<T> source, params T[] tail)
        {
            return source.Concat(tail);
        }
        /// <summary>
        /// string address ("203.0.113.1:56655") to IpenPoint (203.0.113.1, 56655)
        /// </summary>
        /// <param name="stringAddress">"203.0.113.1:56655"</param>
        /// <returns>(203.0.113.1, 56655)</returns>
        public static IPEndPoint ToIpEndPoint(this string stringAddress)
        {
            // The last colon separates the port. A string with no colon, or one starting with a
            // colon, returns null.
            var index = stringAddress.LastIndexOf(':');
            if (index <= 0) return null;
            IPAddress ipAddr = IPAddress.Parse(stringAddress.Substring(0, index));
            // Ports above 65535 or non-numeric text throw from Convert.
            ushort port = Convert.ToUInt16(stringAddress.Substring(index + 1, stringAddress.Length - index - 1));
            return new IPEndPoint(ipAddr, port);
        }
        /// <summary>
        /// SocketAddress in buffer ("33 20 D4 0D 21 17 0 00 ...") to IPAddress (203.0.113.23)
        /// </summary>
        /// <param name="byteAddr">byte[] buffer</param>
        /// <returns>IpAddress (203.0.113.23)</returns>
        public static IPAddress GetAddress(this byte[] byteAddr)
        {
            IPAddress remote = null;
            try {
                // Reads 8 bytes from offset 4 of the buffer. Any exception, such as a short
                // buffer, yields null.
                remote = new IPAddress(BitConverter.ToInt64(byteAddr, 4));
            }
            catch (Exception) {
                // ignored
            }
            return remote;
        }
        /// <summary>
        /// SocketAddress to hostname ("33 20 D4 0D 21 17 0 00 ..." to "host.example")
        /// </summary>
        /// <param name="byteAddr">IpAddress</param>
        /// <returns></returns>
        public static string GetHostname(this byte[] byteAddr)
        {
            return byteAddr.GetAddress()?.GetHostname() ?? string.Empty;
        }
        /// <summary>
        /// IpAddress to hostname (203.0.113.123 to host.example)
        /// </summary>
        /// <param name="ipaddress">IpAddress</param>
        /// <returns>HostName</returns>
        public static string GetHostname(this IPAddress ipaddress)
        {
            // A null address throws here before the lookup is attempted.
            return ipaddress.ToString().GetHostname();
        }
        /// <summary>
        /// Get HostName
        /// </summary>
        /// <param name="ipAddress">site1:343 ot site1 or 8.8.8.8:1234 or 8.8.8.8</param>
        /// <returns>site1 or empty</returns>
        public static string GetHostname(this string ipAddress)
        {
            // Text after the only colon is treated as a port and dropped; an IPv6 address is kept whole.
            var index = ipAddress.LastIndexOf(':');
            var onlyIpAddress = ipAddress;
            if (index > 0 && ipAddress.IndexOf(':') == index)
            {
                onlyIpAddress = ipAddress.Substring(0, index);
            }
            var hostName = string.Empty;
            try
            {
                // Only IP literals resolve; a hostname input fails to parse and yields an empty
                // string.
                hostName = Dns.GetHostEntry(IPAddress.Parse(onlyIpAddress)).HostName;
                if (string.IsNullOrEmpty(hostName))
                    return string.Empty;
            }
            catch (Exception)
            {
                // ignored
            }
            return hostName;
        }
        /// <summary>
        /// Get all Ip addresses of hostname
        /// </summary>
        /// <param name="host"></param>
        /// <returns></returns>
        public static IEnumerable<string> GetIpAddresses(this string host)
        {
            IEnumerable<string> retIpAddresses = null;
            try
            {
                // On any of the caught errors the result is null, not an empty list.
                retIpAddresses = Dns.GetHostAddresses(host).Select(item => item.ToString()).ToList();
            }
            catch (ArgumentNullException)
            {
            }
            catch (ArgumentOutOfRangeException)
            {
            }
            catch (SocketException)
            {
            }
            catch (ArgumentException)
            {
            }
            return retIpAddresses;
        }
        /// <summary>
        /// Get IpAddress of TCP connection
        /// </summary>
        /// <param name="pConnInfo">TCP Connection</param>
        /// <returns>string ip Address</returns>
        public static string GetIpAddress(this NF_TCP_CONN_INFO pConnInfo)
        {
            var ret = string.Empty;
            try
            {
                // A null address from GetAddress, e.g. for IPv6, leaves the empty string.
                ret = pConnInfo.remoteAddress.GetAddress()?.ToString() ?? ret;
            }
            catch (SocketException)
            {
            }
            return ret;
        }

        public static string GetIpAddress(this NF_UDP_CONN_REQUEST pConnInfo)
        {
            var ret = string.Empty;
            try
            {
                ret = pConnInfo.remoteAddress.GetAddress()?.ToString() ?? ret;
            }
            catch (SocketException)
            {
            }
            return ret;
        }

        public static string GetIpAddress(this NF_UDP_CONN_INFO pConnInfo)
        {
            var ret = string.Empty;
            try
            {
                // The UDP overload reads the local address, unlike the TCP and request overloads,
                // which read the remote one.
                ret = pConnInfo.localAddress.GetAddress()?.ToString() ?? ret;
            }
            catch (SocketException)
            {
            }
            return ret;
        }

        /// <summary>
        /// Get IpAddress for hostname 
        /// </summary>
        /// <param name="hostname"></param>
        /// <returns></returns>
        public static string GetIpAddress(this string hostname)
        {
            var ret = string.Empty;
            try
            {
                // Only the first resolved address is returned; an empty list falls into the
                // out-of-range handler and gives an empty string.
                ret = Dns.GetHostEntry(hostname).AddressList[0].ToString();
            }
            catch (ArgumentNullException)
            {
            }
            catch (ArgumentOutOfRangeException)
            {
            }
            catch (SocketException)
            {
            }
            catch (ArgumentException)
            {
            }
            return ret;
        }

        /// <summary>
        /// Ip address with filter mask
        /// Ex : 203.0.113.126/24
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public static IpAddressWithMask ToIpAddressWithMask(this string ipAddress)
        {
            return new IpAddressWithMask(ipAddress);
        }

        /// <summary>
        /// From byte[] buffer to sockaddress  
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public static SocketAddress ToSocketAddress(this byte[] buffer)
        {
            // A null buffer yields an empty IPv4 address rather than an error.
            if (buffer == null)
                return new SocketAddress(AddressFamily.InterNetwork);
            // The first byte gives the family. Exactly 28 bytes are copied, so shorter buffers
            // throw.
            var socket = new SocketAddress((AddressFamily)buffer[0], 28);
            for (var i = 0; i < 28; i++)
                socket[i] = buffer[i];
            return socket;
        }

        /// <summary>
        /// Also 
        /// Socket address to string 203.0.113.2:56765. 
        /// </summary>
        /// <param name="socketAddress">socket address</param>
        /// <returns></returns>
        public static string ToExString(this SocketAddress socketAddress)
        {
            // Hack to keep Ipv6 address, because it is not working on some operation systems, after get ip this array lose data.
            EndPoint ip;
            if (socketAddress.Family == AddressFamily.InterNetworkV6) {
                ip = new IPEndPoint(IPAddress.IPv6None, 0);
            }
            else {
                ip = new IPEndPoint(0, 0);
            }
            // Create returns a new endpoint; the seed endpoint only picks IPv4 or IPv6 parsing.
            ip = ip.Create(socketAddress);
            return ip.ToString();
        }
        public static Uri ToUri(this string url, string uriScheme = "")
        {
            // Text without a scheme gets http, or the given scheme, added. Null is returned if the
            // result is still not absolute.
            if (Uri.IsWellFormedUriString(url, UriKind.Absolute)) return new Uri(url);
            UriBuilder ub = new UriBuilder((string.IsNullOrEmpty(uriScheme))
                ? Uri.UriSchemeHttp
                : uriScheme, url);
            return Uri.IsWellFormedUriString(ub.ToString(), UriKind.Absolute) ? new Uri(ub.ToString()) : null;
        }
        public static string GetOnlyProcessName(this string processName)
        {
            // Null or whitespace input is returned unchanged.
            return string.IsNullOrWhiteSpace(processName) ? processName : System.IO.Path.GetFileNameWithoutExtension(processName);
        }
        /// <summary>
        /// string to byte[] encoding by ISO-8859-1 (true ascii code)
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static byte[] ToBuffer(this string str)
        {
            // ISO-8859-1 maps each char 0 to 255 to one byte, so the byte count equals the string
            // length.
            return System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(str);
        }
    }
}
