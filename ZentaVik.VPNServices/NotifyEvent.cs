/*
 * Sender-only handler shape used by most IVpnService status events.
 */
namespace ZentaVik.VPNServices;

public delegate void NotifyEvent(object sender);
