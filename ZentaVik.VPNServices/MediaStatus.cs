/*
 * Two media modes; ApplicationControlled is zero, so it is the default.
 */
namespace ZentaVik.VPNServices;

public enum MediaStatus
{
    ApplicationControlled = 0,
    AlwaysConnected = 1
}
