using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ZentaVik.VPNServices.Components
{
    /// <summary>
    /// Measures the round trip of an IKE request (IKEv2 IKE_SA_INIT header) to the server's IKE
    /// port; any reply stops the clock, 9999 means unreachable.
    /// </summary>
    public class IKEv2ConnectivityTester : ConnectivityTester
    {
        protected virtual byte IkeVersion => 0x20;
        protected virtual byte ExchangeType => 34;
        protected virtual byte Flags => 0x08;

        public override async Task<long> AsyncTestConnection(IPAddress serverIp, int serverPort, int timeout = 5000)
        {
            try
            {
                using (var client = new UdpClient(serverIp.AddressFamily))
                {
                    using (ZalbeLio.Helpers.HelperFunctions.CreateTimeoutScope(client, TimeSpan.FromMilliseconds(timeout)))
                    {
                        // IKE header: initiator SPI, responder SPI 0, no payload, version,
                        // exchange type, flags, message id 0, length 28.
                        var sendBytes = new byte[28];
                        Buffer.BlockCopy(Guid.NewGuid().ToByteArray(), 0, sendBytes, 0, 8);
                        sendBytes[17] = IkeVersion;
                        sendBytes[18] = ExchangeType;
                        sendBytes[19] = Flags;
                        sendBytes[27] = 28;
                        var stopWatch = Stopwatch.StartNew();
                        client.Connect(serverIp, serverPort);
                        client.Send(sendBytes, sendBytes.Length);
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

    /// <summary>
    /// L2TP servers are reached through IPsec with IKEv1: probes with a main mode (identity
    /// protection) header.
    /// </summary>
    public class L2TPConnectivityTester : IKEv2ConnectivityTester
    {
        protected override byte IkeVersion => 0x10;
        protected override byte ExchangeType => 2;
        protected override byte Flags => 0x00;
    }
}
