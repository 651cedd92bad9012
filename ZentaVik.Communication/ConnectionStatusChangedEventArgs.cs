/*
 * Carries a new connection status, its reason, and the server's country, address and name.
 */
namespace ZentaVik.Communication
{

    public class ConnectionStatusChangedEventArgs
    {
        public ZentaVik.VPNServices.ConnectionStatus CurrentConnectionStatus;
        public string Reason;
        
        public string ServerCountry;
        public string ServerIp;
        public string ServerName;

    }
}
