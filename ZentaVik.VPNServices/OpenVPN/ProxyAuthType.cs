/*
 * Proxy authentication scheme; the values are plain 0 to 2, not a flags set.
 */
namespace ZentaVik.VPNServices.OpenVPN;

public enum ProxyAuthType
{
    None = 0x0,
    Basic = 0x1,
    Ntlm = 0x2
}
