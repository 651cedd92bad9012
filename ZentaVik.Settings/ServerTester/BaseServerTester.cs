/*
 * Base for the per-protocol server probes: each subclass implements TestServer to fill a shared
 * result list and complete a shared completion source, while the IPv6 check is cached in static
 * fields that every tester shares.
 */
using System;
using System.Threading.Tasks;
using ZentaVik.Communication;
using ZentaVik.RESTCommunicator.Classes;
using ZentaVik.Settings.Helpers;
using ZentaVik.VPNServices;
using ZalbeLio.Helpers;

namespace ZentaVik.Settings.ServerTester
{
	public abstract class BaseServerTester
	{
		protected readonly EventSender MZentaVikCom;
		protected const int ServerTestPingTimeout = 3000;
		protected const int BreakPingServerTimeout = 50;
		private static volatile bool _maybeSupportsV6;
		private static volatile bool _testedIpV6;

		protected VpnConnectionType VpnType;

		public abstract Task TestServer(CgApiServer server, FastestServerWithList resultList,
										TaskCompletionSource<FastestServerWithList> resultSource);

		/// <summary>
		/// Queries the IP version once and caches the result for every later call; any answer other
		/// than IPv4 counts as possible IPv6 support.
		/// </summary>
		protected static async Task<bool> SupportsIpV6()
		{
			if (_testedIpV6)
			{
				return _maybeSupportsV6;
			}
			var ipVersion = await HelperFunctions.GetCurrentIpVersion().ConfigureAwait(false);
			_maybeSupportsV6 = !(ipVersion == IpVersion.IPv4);
			_testedIpV6 = true;
			return _maybeSupportsV6;
		}

		protected BaseServerTester(EventSender zentaVikCom)
		{
			MZentaVikCom = zentaVikCom;
		}
	}
}
