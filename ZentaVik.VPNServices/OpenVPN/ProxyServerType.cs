/*
 * Proxy kind; None is zero, so it is the default.
 */
namespace ZentaVik.VPNServices.OpenVPN;

public enum ProxyServerType
{
    None = 0x0,
    Http = 0x1,
    Socks5 = 0x2
}
