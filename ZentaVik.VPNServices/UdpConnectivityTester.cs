/*
 * Measures a UDP round trip in milliseconds: send a fixed probe and wait for any reply datagram.
 * Any exception returns 9999.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ZalbeLio.Helpers;

namespace ZentaVik.VPNServices
{
    public class UdpConnectivityTester : ConnectivityTester
    {
        #region public methods

        public override async Task<long> AsyncTestConnection(IPAddress serverIp, int serverPort, int timeout = 5000)
        {
            try
            {
                using (var client = new UdpClient(serverIp.AddressFamily))
                {
                    using (HelperFunctions.CreateTimeoutScope(client, TimeSpan.FromMilliseconds(timeout)))
                    {
                        var stopWatch = new Stopwatch();
                        stopWatch.Reset();
                        stopWatch.Start();
                        // UDP Connect only sets the default remote endpoint and sends nothing, so
                        // the time is mostly spent in the send and the reply.
                        client.Connect(serverIp, serverPort);

                        var sendBytes = new byte[] { 0x38, 0x01, 0x00, 0, 0, 0, 0, 0, 0 };
                        client.Send(sendBytes, sendBytes.Length);
                        // ReceiveAsync takes no timeout of its own here; the wait runs inside the
                        // scope from CreateTimeoutScope, and its contents are not read.
                        await client.ReceiveAsync();

                        return stopWatch.ElapsedMilliseconds;
                    }
                }
            }
            catch
            {
                return 9999;
            }
        }

        #endregion
    }
}
