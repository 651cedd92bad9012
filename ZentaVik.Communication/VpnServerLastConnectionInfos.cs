/*
 * Defines connection-loss and secure-connect options, plus the server, routing, DNS, proxy and
 * disconnect-handling settings of a VPN connection. The constructor turns default routes on, and
 * Assign overwrites every field of this class from another instance.
 */
namespace ZentaVik.Communication
{
	using ZentaVik.VPNServices;
	using ZentaVik.VPNServices.Components;

	public enum ConnectionLostOperation
	{
		DoNothing,
		LockInternet,
		Reconnect
	}
	public enum SecureConnectMode
	{
		UnlockDuringConnection,
		UnlockOnlyInterface
	}
	public class VpnServerLastConnectionInfos
	{
		public ZentaVik.VPNServices.ConnectionLostOperation ConnectionLost;
		public bool GuiHandlesDisconnects;
		public bool SecureConnect;
		public ZentaVik.VPNServices.SecureConnectMode SecureConnectMode;
		public string ApiServerBaseUrl;
		public string ConnectionString;
		public bool AddDefaultRoutes;
		public string NameServer1;
		public string NameServer2;
		public int[] PortBlocks;
		public ProxyServer Proxy;
		public string ServerCountry;
		public string ServerIp;
		public string ServerName;
		public int ServerPort;
		public IpAddressWithMask[] RoutingExceptions;
		/// <summary>
		/// Default routes stay on unless a caller or Assign sets AddDefaultRoutes to false.
		/// </summary>
		public VpnServerLastConnectionInfos()
		{
			this.AddDefaultRoutes = true;
		}
		/// <summary>
		/// Copies only the fields declared in this class, so fields of derived classes such as
		/// credentials keep their values; a null argument throws NullReferenceException.
		/// </summary>
		public virtual void Assign(VpnServerLastConnectionInfos aInfoToAssign)
		{
			this.ServerIp = aInfoToAssign.ServerIp;
			this.ServerPort = aInfoToAssign.ServerPort;
			this.ServerName = aInfoToAssign.ServerName;
			this.ServerCountry = aInfoToAssign.ServerCountry;
			this.ConnectionString = aInfoToAssign.ConnectionString;
			// Arrays are assigned by reference, so afterwards both instances share the same
			// RoutingExceptions and PortBlocks arrays.
			this.RoutingExceptions = aInfoToAssign.RoutingExceptions;
			this.PortBlocks = aInfoToAssign.PortBlocks;
			this.Proxy = aInfoToAssign.Proxy;
			this.NameServer1 = aInfoToAssign.NameServer1;
			this.NameServer2 = aInfoToAssign.NameServer2;
			this.ConnectionLost = aInfoToAssign.ConnectionLost;
			this.GuiHandlesDisconnects = aInfoToAssign.GuiHandlesDisconnects;
			this.SecureConnect = aInfoToAssign.SecureConnect;
			this.SecureConnectMode = aInfoToAssign.SecureConnectMode;
			this.ApiServerBaseUrl = aInfoToAssign.ApiServerBaseUrl;
			this.AddDefaultRoutes = aInfoToAssign.AddDefaultRoutes;
		}
	}
}
