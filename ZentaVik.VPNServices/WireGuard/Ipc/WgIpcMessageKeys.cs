using System.ComponentModel;

namespace ZentaVik.VPNServices.WireGuard.Ipc;

/// <summary>
/// Each Description holds the literal key written on the WireGuard control channel as key=value
/// lines. Read it with GetDescription, because ToString gives the member name, e.g. PrivateKey
/// rather than private_key. Members can be renamed or reordered freely. A Description cannot change
/// without the other side failing to recognise the key. Keys after a public_key line apply to that
/// peer, so line order within a message matters. rx_bytes, tx_bytes and the two handshake time keys
/// appear only in get responses. allowed_ip may repeat, once for each routed prefix.
/// </summary>
public enum WgIpcMessageKeys
{
    /// <summary>
    /// private_key=<private_key>
    /// <para>base64 encoded private key of this device. </para>
    /// </summary>
    [Description("private_key")] PrivateKey,

    /// <summary>
    /// listen_port=<port_number>
    /// <para>port to be listend on for incoming connections from other devices in the mesh.</para>
    /// </summary>
    [Description("listen_port")] ListenPort,

    /// <summary>
    /// fwmark=<number>
    /// <para>fwmark to be set on packets emitted as a consequence of this device  interaction.</para>
    /// </summary>
    [Description("fwmark")] FwMark,

    /// <summary>
    /// replace_peers=<bool>
    /// <para>flag indicating that all existing peers in the device's peer list should be removed.</para>
    /// </summary>
    [Description("replace_peers")] ReplacePeers,

    /// <summary>
    /// public_key=<public_key>
    /// <para>base64 encoded public key of peer to be configured </para>
    /// </summary>
    [Description("public_key")] PublicKey,

    /// <summary>
    /// remove=true
    /// <para>flag inidcating that the peer used for this config iteration should be reomved from the device's peer list</para>
    /// </summary>
    [Description("remove")] Remove,

    /// <summary>
    /// update_only=true
    /// <para>flag inidcating that no out-of-set peer event can happen</para>
    /// </summary>
    [Description("update_only")] UpdateOnly,

    /// <summary>
    /// preshared_key=<preshared_key>
    /// <para>base64 encoded preshared key of peer .</para>
    /// </summary>
    [Description("preshared_key")] PreSharedKey,

    /// <summary>
    /// endpoint=<address:port>
    /// <para>string .</para>
    /// </summary>
    [Description("endpoint")] EndPoint,

    /// <summary>
    /// persistent_keepalive_interval=<interval>
    /// <para>number of seconds, 0 to disable .</para>
    /// </summary>
    [Description("persistent_keepalive_interval")] PersistentKeepAliveInterval,

    /// <summary>
    /// replace_allowed_ips=true
    /// <para>flag indicating all the peer's previously set allowed ips should be removed before setting new ones.</para>
    /// </summary>
    [Description("replace_allowed_ips")] ReplaceAllowedIps,

    /// <summary>
    /// allowed_ip=<ip_mask>
    /// <para>string - repetably specifies a cidr which will be routed to this peer.</para>
    /// </summary>
    [Description("allowed_ip")] AllowedIp,

    /// <summary>
    /// rx_bytes=<integer> (only when getting)
    /// <para>byte count, receive, for peer</para>
    /// </summary>
    [Description("rx_bytes")] RxBytes,

    /// <summary>
    /// tx_bytes=<integer> (only when getting)
    /// <para>byte count, send, for peer</para>
    /// </summary>
    [Description("tx_bytes")] TxBytes,

    /// <summary>
    /// last_handshake_time_sec=<second count> (only when getting)
    /// <para>unix timestamp of last handshake in seconds</para>
    /// </summary>
    [Description("last_handshake_time_sec")] LastHandshakeTimeSec,

    /// <summary>
    /// last_handshake_time_nsec=<nanosecond count> (only when getting)
    /// <para>unix timestamp of last handshake in nanoseconds.</para>
    /// </summary>
    [Description("last_handshake_time_nsec")] LastHandshakeTimeNSec,

    /// <summary>
    /// protocol_version=<integer>
    /// <para>must be specified = 1 at the top of the data-containing message and before any other message. </para>
    /// </summary>
    [Description("protocol_version")] ProtocolVersion,

    /// <summary>
    /// errno=<integer>
    /// <para>response messages for set and get. if zero, expect a blank line after error number.</para>
    /// </summary>
    [Description("errno")] ErrorNumber
}
