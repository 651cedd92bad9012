/*
 * Measures UDP reachability by sending a fixed datagram and awaiting any reply. It returns the
 * milliseconds elapsed since just before Connect, or 9999 if anything throws.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ZentaVik.VPNServices.Helpers;

namespace ZentaVik.VPNServices.Components
{
    public class UdpConnectivityTester : ConnectivityTester
    {
        public async override Task<long> AsyncTestConnection(IPAddress serverIp, int serverPort, int timeout = 5000)
        {
            try
            {
                using (var client = new UdpClient(serverIp.AddressFamily))
                {
                    using (ZalbeLio.Helpers.HelperFunctions.CreateTimeoutScope(client, TimeSpan.FromMilliseconds(timeout)))
                    {
                        var stopWatch = new System.Diagnostics.Stopwatch();
                        stopWatch.Reset();
                        stopWatch.Start();
                        // Connect on a UdpClient only fixes the default remote endpoint and
                        // exchanges no packets. Reachability therefore rests entirely on whether a
                        // datagram comes back.
                        client.Connect(serverIp, serverPort);
                        var sendBytes = new byte[] { 0x38, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                        client.Send(sendBytes, sendBytes.Length);
                        // The arrival of any datagram ends the wait, and its content is never
                        // inspected.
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
    }
}
