using System.ComponentModel;

namespace ZentaVik.VPNServices;

/// <summary>
/// Defines the types of protocols which are supported by the Dashboard.
/// </summary>
public enum VpnConnectionType
{
    /// <summary>
    /// OpenVPN protocol.
    /// </summary>
    [Description("OpenVPN")] OpenVPN,

    /// <summary>
    /// iKEv2 protocol.
    /// </summary>
    [Description("ipsec")] IKEv2,

    /// <summary>
    /// WireGuard protocol.
    /// </summary>
    [Description("WireGuard")] WireGuard,

    /// <summary>
    /// L2TP over IPsec.
    /// </summary>
    [Description("L2TP")] L2TP
}
