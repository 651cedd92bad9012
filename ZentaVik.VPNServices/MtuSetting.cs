namespace ZentaVik.VPNServices;

/// <summary>
/// Enumeration of available MTU settings for WireGuard
/// </summary>
public enum MtuSetting
{
    /// <summary>
    /// Values are explicit, so stored settings keep their meaning if members are reordered.
    /// </summary>
    Default = 0,
    Small = 1,
    Auto = 2,
    Gaming = 3
}
