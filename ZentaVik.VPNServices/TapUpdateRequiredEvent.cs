/*
 * Handler for IVpnService.OnTapUpdateRequired, carrying the sender and a reason text.
 */
namespace ZentaVik.VPNServices;

public delegate void TapUpdateRequiredEvent(object sender, string reason);
