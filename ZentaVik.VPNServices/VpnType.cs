namespace ZentaVik.VPNServices;

/// <summary>
/// Defines the protocol choices which are supported by the Dashboard.
/// </summary>
public enum VpnType
{
    /// <summary>
    /// Automatic protocol selection.
    /// </summary>
    Auto,

    /// <summary>
    /// OpenVPN protocol.
    /// </summary>
    OpenVPN,

    /// <summary>
    /// iKEv2 protocol.
    /// </summary>
    IKEv2,

    /// <summary>
    /// WireGuard protocol.
    /// </summary>
    WireGuard
}
