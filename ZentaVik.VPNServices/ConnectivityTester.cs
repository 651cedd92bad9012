/*
 * Declares an asynchronous latency test: subclasses connect to a server and return a time for the
 * whole exchange, and a string-address overload parses the address and delegates.
 */
using System;
using System.Net;
using System.Threading.Tasks;

namespace ZentaVik.VPNServices
{
    public abstract class ConnectivityTester
    {
        #region public methods

        public abstract Task<long> AsyncTestConnection(IPAddress serverIp, int serverPort, int timeout = 5000);

        public Task<long> AsyncTestConnection(String serverIp, int serverPort, int timeout = 5000)
        {
            // IPAddress.Parse throws FormatException for text that is not an IP address, and this
            // happens before any subclass code runs.
            return AsyncTestConnection(IPAddress.Parse(serverIp), serverPort, timeout);
        }

        #endregion
    }
}
