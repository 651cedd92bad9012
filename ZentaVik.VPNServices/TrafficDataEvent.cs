/*
 * Traffic handler taking the received and then the sent byte counts, both unsigned.
 */
namespace ZentaVik.VPNServices;

public delegate void TrafficDataEvent(ulong bytesReceived, ulong bytesSent);
