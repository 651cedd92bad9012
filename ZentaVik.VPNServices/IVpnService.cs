using System.Collections.Generic;
using System.Threading.Tasks;
using ZentaVik.Communication;

namespace ZentaVik.VPNServices;

/// <summary>
/// Carries raw diagnostic text, raised through OnDebugDataAvailable.
/// </summary>
public delegate void DebugDataEvent(string debugData);

/* UI Notifications for VPN Status change. */
public interface IVpnService
{
    /// <summary>
    /// Fires event on auth problem.
    /// </summary>
    event NotifyEvent OnAuthError;

    event NotifyEvent OnAuthTimeout;

    event NotifyEvent OnConnectedWithErrors;

    /// <summary>
    /// Fires login event.
    /// </summary>
    event NotifyEvent OnConnected;

    /// <summary>
    /// Fires logout event.
    /// </summary>
    event NotifyEvent OnDisconnected;

    event NotifyEvent OnConnectionDropped;

    /// <summary>
    /// Fires reconnect event.
    /// </summary>
    event NotifyEvent OnNeedsReconnect;

    /// <summary>
    /// Fires TLS error event.
    /// </summary>
    event NotifyEvent OnTlsError;

    event NotifyEvent OnCertificateMissing;

    /// <summary>
    /// Fires a tap update event.
    /// </summary>
    event TapUpdateRequiredEvent OnTapUpdateRequired;

    /// <summary>
    /// Fires when the server is not reachable.
    /// </summary>
    event NotifyEvent OnServerNotReachable;

    event NotifyEvent OnOptionsError;

    event DebugDataEvent OnDebugDataAvailable;

    event TrafficDataEvent OnTrafficDataAvailable;

    event NotifyEvent OnNetShError;

    event NotifyEvent OnVpnExited;

    event NotifyEvent OnDnsError;

    event NotifyEvent OnDialTimeout;

    /// <summary>
    /// Hands listeners the exception object itself, not just a message.
    /// </summary>
    event LogExceptionEvent OnException;

    /// <summary>
    /// Returns the state directly, without awaiting, unlike the connect and disconnect calls.
    /// </summary>
    ConnectionStatus GetConnectionStatus();
    Task<bool> ConnectToVpnServer(string productName, VpnServerConnectionParams connectionParams);

    Task<bool> DisconnectFromVpnServer(bool sendDisconnectEvent = true);

    /// <summary>
    /// Returns a sequence, so callers must handle zero or several interface indexes.
    /// </summary>
    IEnumerable<int> GetVpnInterfaceIndex();
}
