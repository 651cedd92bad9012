/*
 * Address family selector; IPv4 is zero, so it is the default.
 */
namespace ZentaVik.VPNServices;

public enum IpVersion
{
    IPv4 = 0,
    IPv6 = 1
}
