/*
 * Extension methods that convert between the filter driver's connection and rule structures, raw
 * address byte buffers, SocketAddress, IPEndPoint, URI and plain strings, and run forward and
 * reverse DNS lookups. Several of them chain into one another: GetHostname on a byte buffer reads
 * the address with GetAddress, then reverse-resolves it through the string overload. Most lookups
 * catch the listed exceptions and return null or an empty string instead.
 */
using System;
using System.Collections.Generic;
using ZentaVik.FilterApi.Api;
using ZentaVik.FilterApi.Helpers;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZentaVik.FilterApi.NetFilter
{
	public static class Extensions
	{
		/// <summary>
		/// Sets the rule's direction, filtering flag, process id, family and both addresses from
		/// the connection, leaves all other fields as they were, and returns the rule.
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

		public static IPEndPoint ToIpEndPoint(this string stringAddress)
		{
			var ind = stringAddress.LastIndexOf(':');
			if (ind > 0) {
				var ip = IPAddress.Parse(stringAddress.Substring(0, ind));
				var port = Convert.ToUInt16(stringAddress.Substring(ind + 1, stringAddress.Length - ind - 1));
				return new IPEndPoint(ip, port);
			}
			return null;
		}

		public static IPAddress ToIpAddress(this string url)
		{
			IPHostEntry hostinfo;
			try {
				hostinfo = Dns.GetHostEntry(url);
			} catch (ArgumentNullException) {
				return null;
			} catch (ArgumentOutOfRangeException) {
				return null;
			} catch (SocketException) {
				return null;
			} catch (ArgumentException) {
				return null;
			}
			// Only the first resolved address is returned.
			return hostinfo.AddressList[0];
		}

		public static IPEndPoint ToIpEndPoint(this IPAddress ipAddress, int port = 80)
		{
			return new IPEndPoint(ipAddress, port);
		}

		public static SocketAddress ToSocketAddress(this string url, int port = 80)
		{
			if (string.IsNullOrWhiteSpace(url)) { return null; }
			return ToIpAddress(url).ToIpEndPoint(port).Serialize();
		}

		public static IPAddress GetAddress(this byte[] byteAddr)
		{
			IPAddress addr = null;
			try {
				// Reads eight bytes from offset 4 as an Int64. IPAddress(long) accepts only values
				// up to 0xFFFFFFFF, so nonzero upper bytes, a buffer shorter than 12 bytes or a
				// null buffer land in the catch, and null is returned.
				addr = new IPAddress(BitConverter.ToInt64(byteAddr, 4));
			} catch (Exception) {
			}
			return addr;
		}

		public static string GetHostname(this byte[] byteAddr)
		{
			return byteAddr.GetAddress().GetHostname();
		}

		/// <summary>
		/// Returns an hostname given an ip address
		/// </summary>
		/// <param name="ipAddress"></param>
		/// <returns></returns>
		public static string GetHostname(this IPAddress ipAddress)
		{
			if (ipAddress == null) {
				return string.Empty;
			}
			return ipAddress.ToString().GetHostname();
		}

		/// <summary>
		/// Returns an hostname given an ip address
		/// </summary>
		/// <param name="ipAddress"></param>
		/// <returns></returns>
		public static string GetHostname(this string ipAddress)
		{
			// A trailing ":port" after the only colon is cut off before parsing; a string with no
			// colon, or an IPv6 address, is parsed whole.
			var ind = ipAddress.LastIndexOf(':');
			string strRealIp = ipAddress;
			if (ind > 0 && ipAddress.IndexOf(':') == ind) {
				strRealIp = ipAddress.Substring(0, ind);
			}
			string strHost = string.Empty;
			try {
				// A SocketException gives an empty string. Other failures, such as a
				// FormatException from Parse, leave strHost empty as well.
				strHost = Dns.GetHostEntry(IPAddress.Parse(strRealIp)).HostName;
				if (string.IsNullOrEmpty(strHost)) {
					return string.Empty;
				}
			} catch (SocketException) {
				return string.Empty;
			} catch (Exception) {
			}
			return strHost;
		}

		/// <summary>
		/// Returns a collection of ip address strings given a hostname.
		/// </summary>
		/// <returns></returns>
		public static IEnumerable<string> GetIpAddresses(this string host)
		{
			var listIp = new List<string>();
			try {
				// On any caught failure the list stays empty, so callers get an empty sequence,
				// never null.
				listIp.AddRange(Dns.GetHostAddresses(host).Select(item => item.ToString()));
			} catch (ArgumentNullException) {
			} catch (ArgumentOutOfRangeException) {
			} catch (SocketException) {
			} catch (ArgumentException) {
			}
			return listIp;
		}

		public static string GetIpAddress(this NF_TCP_CONN_INFO pConnInfo)
		{
			string strIpAddress = string.Empty;
			try {
				// When GetAddress yields null, the empty string is kept.
				strIpAddress = pConnInfo.remoteAddress.GetAddress()?.ToString() ?? strIpAddress;
			} catch (SocketException) {
			}
			return strIpAddress;
		}

		public static string GetIpAddress(this string hostname)
		{
			string strIpAddress = string.Empty;
			try {
				strIpAddress = Dns.GetHostEntry(hostname).AddressList[0].ToString();
			} catch (ArgumentNullException) {
			} catch (ArgumentOutOfRangeException) {
			} catch (SocketException) {
			} catch (ArgumentException) {
			}
			return strIpAddress;
		}

		public static IpAddressWithMask ToIpAddressWithMask(this string ipAddress)
		{
			return new IpAddressWithMask(ipAddress);
		}

		public static SocketAddress ToSocketAddress(this byte[] buffer)
		{
			if (buffer == null) {
				return new SocketAddress(AddressFamily.InterNetwork);
			}

			// The first byte is taken as the address family. Exactly 28 bytes are copied, so the
			// buffer must hold at least that many.
			var socketAddress = new SocketAddress((AddressFamily)buffer[0], 28);
			for (int i = 0; i < 28; i++) {
				socketAddress[i] = buffer[i];
			}
			return socketAddress;
		}

		public static string ToExString(this SocketAddress socketAddress)
		{
			IPEndPoint ipe;
			if (socketAddress.Family == AddressFamily.InterNetworkV6)
				ipe = new IPEndPoint(IPAddress.IPv6None, 0);
			else
				ipe = new IPEndPoint(0, 0);
			ipe = (IPEndPoint)ipe.Create(socketAddress);
			return ipe.ToString();
		}

		public static Uri ToUri(this string url, string uriScheme = "")
		{
			if (Uri.IsWellFormedUriString(url, UriKind.Absolute)) {
				return new Uri(url);
			}
			//Format the url
			var builder = new UriBuilder(string.IsNullOrEmpty(uriScheme) ? Uri.UriSchemeHttp : uriScheme, url);

			//Check for well formed url
			if (Uri.IsWellFormedUriString(builder.ToString(), UriKind.Absolute)) {
				return new Uri(builder.ToString());
			}
			return null;
		}

		public static string GetOnlyProcessName(this string processName)
		{
			if (string.IsNullOrWhiteSpace(processName)) {
				return processName;
			}
			// "C:\apps\tool.exe" gives "tool". A null or whitespace name is returned unchanged.
			return Path.GetFileNameWithoutExtension(processName);
		}

		public static byte[] ToBuffer(this string str)
		{
			// ISO-8859-1 maps each character up to U+00FF to a single byte. Characters above that
			// range are replaced by the encoder's default fallback.
			return Encoding.GetEncoding("ISO-8859-1").GetBytes(str);
		}
	}
}
