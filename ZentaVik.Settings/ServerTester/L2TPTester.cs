/*
 * Configures the UDP probe for L2TP servers, using the L2TP connectivity tester and reporting
 * results as VpnConnectionType.L2TP.
 */
using ZentaVik.Communication;
using ZentaVik.RESTCommunicator.Classes;
using ZentaVik.Settings.Helpers;
using ZentaVik.VPNServices;
using ZentaVik.VPNServices.Components;
using ZalbeLio.Helpers;

namespace ZentaVik.Settings.ServerTester
{
	public class L2TPTester : BaseUdpServerTester
	{
		public L2TPTester(EventSender zentaVikCom) : base(zentaVikCom)
		{
			Port = 500;
			VpnType = VpnConnectionType.L2TP;
			ConnectivityTester = typeof (L2TPConnectivityTester);
		}
	}
}
