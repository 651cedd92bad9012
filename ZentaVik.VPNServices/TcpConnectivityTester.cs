/*
 * Measures a TCP round trip in milliseconds: connect, write a fixed probe, and read one byte, all
 * timed from before the connect. Any exception, including one raised through the timeout scope,
 * returns 9999. A stream that cannot both read and write also returns 9999.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ZalbeLio.Helpers;

namespace ZentaVik.VPNServices
{
    public class TcpConnectivityTester : ConnectivityTester
    {
        #region public methods

        public override async Task<long> AsyncTestConnection(IPAddress serverIp, int serverPort, int timeout = 5000)
        {
            try
            {
                // The socket is created with the server's address family, so an IPv6 target gets
                // an IPv6 socket.
                using (var client = new TcpClient(serverIp.AddressFamily))
                {
                    using (HelperFunctions.CreateTimeoutScope(client, TimeSpan.FromMilliseconds(timeout)))
                    {
                        var stopWatch = new Stopwatch();
                        stopWatch.Reset();
                        // The clock starts before ConnectAsync, so the handshake time is part of
                        // the result.
                        stopWatch.Start();

                        await client.ConnectAsync(serverIp, serverPort);
                        var stream = client.GetStream();

                        if (stream.CanWrite && stream.CanRead)
                        {
                            var sendBytes = new byte[] { 0x00, 0x0e, 0x38, 0xf0, 0x2d, 0xc8, 0x59, 0x9d, 0xb3, 0xc6, 0xb8, 0, 0, 0, 0, 0 };
                            await stream.WriteAsync(sendBytes, 0, sendBytes.Length);
                            var readBytes = new byte[1];
                            // This is a blocking read of at most one byte. Its count is not
                            // checked, so a connection closed by the server still returns the
                            // elapsed time.
                            stream.Read(readBytes, 0, 1);
                            return stopWatch.ElapsedMilliseconds;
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

        #endregion
    }
}
