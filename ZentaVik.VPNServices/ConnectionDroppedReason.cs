/*
 * Two drop reasons; CouldNotReestablishConnection is zero, so it is the default.
 */
namespace ZentaVik.VPNServices;

public enum ConnectionDroppedReason
{
    CouldNotReestablishConnection,
    ConnectionDropped
}
