/*
 * Extension methods that convert and resolve network values for the filter driver layer: text to
 * endpoints, URIs and Latin-1 bytes, raw byte buffers to IP and socket addresses, and addresses to
 * host names and back. The DNS helpers catch their failures and return a fallback instead of
 * throwing: an empty string, a null list or a null address. The three GetHostname overloads chain
 * from byte[] to IPAddress to string, and only the string overload performs the reverse lookup.
 */
using System;

#pragma warning disable 1591

namespace ZentaVik.FilterApi.FilterDriverTool
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;

    using ZentaVik.FilterApi.Api;
    using ZentaVik.FilterApi.Helpers;

    public static class Extensions
    {
        public static bool IsNullOrEmpty(this Array array)
        {
            return array == null || array.Length == 0;
        }

        /// <summary>
        /// Copies the direction, filtering flag, process id, address family and both addresses;
        /// ports and protocol are left as they were. The rule is returned so the result can be
        /// assigned or chained.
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

        // just making enumerable 
        public static IEnumerable<T> Append<T>(this IEnumerable<T> source, params T[] tail)
        {
            // Concat is lazy, so nothing is enumerated until the result is.
            return source.Concat(tail);
        }

        public static IPEndPoint ToIpEndPoint(this string stringAddress)
        {
            int colon = stringAddress.LastIndexOf(':');
            if (colon > 0)
            {
                var host = IPAddress.Parse(stringAddress.Substring(0, colon));
                var port = Convert.ToUInt16(stringAddress.Substring(colon + 1, stringAddress.Length - colon - 1));
                return new IPEndPoint(host, port);
            }

            return null;
        }

        public static IPAddress GetAddress(this byte[] byteAddr)
        {
            IPAddress address = null;
            try
            {
                // Reads eight bytes starting at offset 4. Any exception leaves address null, which
                // the caller receives.
                address = new IPAddress(BitConverter.ToInt64(byteAddr, 4));
                string.Compare(address.ToString(), "0.0.0.0", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception exception)
            {
            }

            return address;
        }

        public static string GetHostname(this byte[] byteAddr)
        {
            // A null address from GetAddress short-circuits to an empty string without a lookup.
            return byteAddr.GetAddress()?.GetHostname() ?? string.Empty;
        }

        public static string GetHostname(this IPAddress ipaddress)
        {
            return ipaddress.ToString().GetHostname();
        }

        /// <summary>
        /// A ":port" suffix after the only colon is dropped before the reverse lookup; on any failure
        /// or empty result an empty string is returned.
        /// </summary>
        public static string GetHostname(this string ipAddress)
        {
            int colon = ipAddress.LastIndexOf(':');
            var displayAddress = ipAddress;
            if (colon > 0 && ipAddress.IndexOf(':') == colon)
            {
                displayAddress = ipAddress.Substring(0, colon);
            }

            var returnHostName = string.Empty;

            try
            {
                // Get the host name:
                returnHostName = Dns.GetHostEntry(IPAddress.Parse(displayAddress)).HostName;
                if (string.IsNullOrEmpty(returnHostName))
                {
                    return string.Empty;
                }
            }
            catch (Exception exception)
            {
            }

            return returnHostName;
        }

        public static IEnumerable<string> GetIpAddresses(this string host)
        {
            // The caught failures leave this null rather than an empty list, so callers must check
            // for null.
            IEnumerable<string> retList = null;
            try
            {
                // Get the host IP addresses:
                retList = Dns.GetHostAddresses(host).Select(item => item.ToString()).ToList();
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

            return retList;
        }

        public static string GetIpAddress(this string hostname)
        {
            var returnAddress = string.Empty;
            try
            {
                // Only the first resolved address is returned. The caught failures give an empty
                // string.
                returnAddress = Dns.GetHostEntry(hostname).AddressList[0].ToString();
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

            return returnAddress;
        }

        public static IpAddressWithMask ToIpAddressWithMask(this string ipAddress)
        {
            return new IpAddressWithMask(ipAddress);
        }

        public static SocketAddress ToSocketAddress(this byte[] buffer)
        {
            // A null buffer yields an empty IPv4 socket address instead of throwing.
            if (buffer == null)
            {
                return new SocketAddress(AddressFamily.InterNetwork);
            }

            // The family comes from the first byte, and exactly 28 bytes are copied, so a shorter
            // buffer throws.
            var newSockAddress = new SocketAddress((AddressFamily)buffer[0], 28);
            for (int i = 0; i < 28; i++)
            {
                newSockAddress[i] = buffer[i];
            }

            return newSockAddress;
        }

        public static string ToExString(this SocketAddress socketAddress)
        {
            IPEndPoint endPoint;

            if (socketAddress.Family == AddressFamily.InterNetworkV6)
            {
                endPoint = new IPEndPoint(IPAddress.IPv6None, 0);
            }
            else
            {
                endPoint = new IPEndPoint(0, 0);
            }

            endPoint = (IPEndPoint)endPoint.Create(socketAddress);
            return endPoint.ToString();
        }

        public static Uri ToUri(this string url, string uriScheme = "")
        {
            if (Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                return new Uri(url);
            }

            var uriBuilder = new UriBuilder(string.IsNullOrEmpty(uriScheme) ? Uri.UriSchemeHttp : uriScheme, url);

            if (Uri.IsWellFormedUriString(uriBuilder.ToString(), UriKind.Absolute))
            {
                return new Uri(uriBuilder.ToString());
            }

            return null;
        }

        public static string GetOnlyProcessName(this string processName)
        {
            // Null or whitespace input is returned unchanged. Otherwise "C:\Apps\tool.exe" becomes
            // "tool".
            if (String.IsNullOrWhiteSpace(processName))
            {
                return processName;
            }

            return Path.GetFileNameWithoutExtension(processName);
        }

        public static byte[] ToBuffer(this string str)
        {
            // ISO-8859-1 maps each character to exactly one byte, so the buffer length equals the
            // string length.
            return Encoding.GetEncoding("ISO-8859-1").GetBytes(str);
        }
    }
}
