/*
 * Measures whether a TCP server answers, in milliseconds: it connects, writes a fixed probe, then
 * waits for a single reply byte. Every failure path returns 9999. That covers a thrown exception,
 * a stream that cannot both read and write, and a connection closed with no reply byte.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ZentaVik.VPNServices.Helpers;

namespace ZentaVik.VPNServices.Components
{
    public class TcpConnectivityTester : ConnectivityTester
    {

        /// <summary>
        /// The timeout is in milliseconds because it goes through TimeSpan.FromMilliseconds.
        /// </summary>
        public async override Task<long> AsyncTestConnection(IPAddress serverIp, int serverPort, int timeout = 5000)
        {
            try
            {
                // The socket is built for the server address's own family, so IPv4 and IPv6
                // targets both get a matching client.
                using (var client = new TcpClient(serverIp.AddressFamily))
                {
                    using (ZalbeLio.Helpers.HelperFunctions.CreateTimeoutScope(client, TimeSpan.FromMilliseconds(timeout)))
                    {
                        var stopWatch = new System.Diagnostics.Stopwatch();
                        stopWatch.Reset();
                        // Timing starts before ConnectAsync, so the result covers connection setup
                        // plus the probe's round trip, not the reply alone.
                        stopWatch.Start();
                        await client.ConnectAsync(serverIp, serverPort);
                        var clientStream = client.GetStream();

                        if (clientStream.CanWrite && clientStream.CanRead)
                        {
                            var sendBytes = new byte[] { 0x00, 0x0e, 0x38, 0xf0, 0x2d, 0xc8, 0x59, 0x9d, 0xb3, 0xc6, 0xb8, 0x00, 0x00, 0x00, 0x00, 0x00 };
                            await clientStream.WriteAsync(sendBytes, 0, sendBytes.Length);
                            var receiveBytes = new byte[1];
                            // Blocking read of one byte; the timeout scope is what bounds this
                            // wait, and any single byte counts as a reply. A connection closed
                            // without one counts as unreachable.
                            return clientStream.Read(receiveBytes, 0, 1) == 1 ? stopWatch.ElapsedMilliseconds : 9999;

                        }
                        return 9999;
                    }
                }
            }
            catch
            {
                return 9999;
            }
        }
    }

}
