/*
 * Plain data describing an upstream proxy: its kind, address, port and credentials, with None
 * values for no proxy or no authentication.
 */
namespace ZentaVik.VPNServices
{
    public enum ProxyServerType
    {
        None,
        Http,
        Socks5
    }
    public enum ProxyAuthType
    {
        None,
        Basic,
        Ntlm
    }
    public struct ProxyServer
    {
        public string ProxyAdress;
        public ProxyAuthType ProxyAuth;
        public string ProxyPass;
        public int ProxyPort;
        public ProxyServerType ProxyType;
        public string ProxyUser;
    }
}
