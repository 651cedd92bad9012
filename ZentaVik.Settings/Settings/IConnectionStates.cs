/*
 * Callback contract for the steps before and after connecting or disconnecting, with reconnect and
 * app-protection flags, and for status changes.
 */
using ZentaVik.VPNServices;

namespace ZentaVik.Settings.Settings
{
	public interface IConnectionStates
	{
		void OnBeforeConnect(bool isReconnect, bool isAppProtection);
		void OnBeforeDisconnect();
		void OnAfterConnected(bool isReconnect, bool isAppProtection);
		void OnAfterDisconnected();
		void OnConnectionStatusChanged(ConnectionStatus connectionStatus);
	}
}
