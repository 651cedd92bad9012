namespace ZentaVik.VPNServices;

/// <summary>
/// Specifies how the kill switch functionality should work when killswitch enabled.
/// </summary>
public enum SecureConnectMode
{
    /// <summary>
    /// During connection all the network traffic should be blocked.
    /// </summary>
    UnlockDuringConnection = 0x0,

    /// <summary>
    /// During connection time only the physical network interface should be blocked.
    /// </summary>
    UnlockOnlyInterface = 0x1,

    /// <summary>
    /// No kill switch mode: secure connect is off (systems before Vista).
    /// </summary>
    None = 0x2
}
