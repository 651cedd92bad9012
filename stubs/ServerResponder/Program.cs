// Stand-in for the VPN servers the server testers probe (ServerHelpers, OpenVpnTester, L2TPTester,
// IKEv2Tester): on each loopback address and port it is given it answers an OpenVPN reset request
// (over UDP, or length-prefixed over TCP) with the server's reset reply, and an IKE request header
// (IKEv2 IKE_SA_INIT, IKEv1 main mode) with the response header, each after that port's delay.
// Other packets get no answer.
//   ServerResponder.exe udp/127.0.0.1/1194/60 tcp/::1/443/80 udp/::1/500/30
// Prints "ready" once every port is bound, then runs until it is killed.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ServerResponderStandIn
{
    static class Program
    {
        private static readonly Random Random = new Random();

        static void Main(string[] args)
        {
            foreach (var spec in args.Select(a => a.Split('/')))
            {
                var endPoint = new IPEndPoint(IPAddress.Parse(spec[1]), int.Parse(spec[2]));
                var delay = int.Parse(spec[3]);
                if (spec[0] == "udp")
                {
                    var udp = new UdpClient(endPoint);
                    Task.Run(() => ServeUdp(udp, delay));
                }
                else
                {
                    var tcp = new TcpListener(endPoint);
                    tcp.Start();
                    Task.Run(() => ServeTcp(tcp, delay));
                }
            }
            Console.WriteLine("ready");
            Thread.Sleep(Timeout.Infinite);
        }

        private static async Task ServeUdp(UdpClient udp, int delay)
        {
            while (true)
            {
                UdpReceiveResult request;
                try
                {
                    request = await udp.ReceiveAsync();
                }
                catch (SocketException)
                {
                    // An ICMP error from an earlier reply's peer; keep serving.
                    continue;
                }
                var reply = Answer(request.Buffer);
                if (reply != null)
                {
                    var sender = request.RemoteEndPoint;
                    _ = Task.Delay(delay).ContinueWith(t => udp.SendAsync(reply, reply.Length, sender));
                }
            }
        }

        private static async Task ServeTcp(TcpListener tcp, int delay)
        {
            while (true)
            {
                var client = await tcp.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        var stream = client.GetStream();
                        var length = new byte[2];
                        if (!ReadFully(stream, length)) return;
                        var packet = new byte[(length[0] << 8) | length[1]];
                        if (!ReadFully(stream, packet)) return;
                        var reply = Answer(packet);
                        if (reply == null) return;
                        await Task.Delay(delay);
                        var framed = new byte[reply.Length + 2];
                        framed[0] = (byte)(reply.Length >> 8);
                        framed[1] = (byte)reply.Length;
                        reply.CopyTo(framed, 2);
                        stream.Write(framed, 0, framed.Length);
                        // The client reads one byte and closes.
                        stream.Read(length, 0, 1);
                    }
                });
            }
        }

        private static bool ReadFully(NetworkStream stream, byte[] buffer)
        {
            for (var read = 0; read < buffer.Length;)
            {
                var n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        /// <summary>
        /// The server's reply to a request, or null when it is neither an IKE request header nor
        /// an OpenVPN client reset.
        /// </summary>
        private static byte[] Answer(byte[] request)
        {
            // IKE header: its length field (bytes 24-27) holds the datagram's length.
            if (request.Length >= 28 && (request[17] == 0x20 || request[17] == 0x10) &&
                ((request[24] << 24) | (request[25] << 16) | (request[26] << 8) | request[27]) == request.Length)
            {
                var reply = new byte[28];
                Array.Copy(request, reply, 8);                 // initiator SPI
                RandomBytes(8).CopyTo(reply, 8);               // responder SPI
                reply[17] = request[17];                       // version
                reply[18] = request[18];                       // exchange type
                reply[19] = (byte)(request[17] == 0x20 ? 0x20 : 0x00); // IKEv2: response flag
                Array.Copy(request, 20, reply, 20, 4);         // message id
                reply[27] = 28;
                return reply;
            }
            // OpenVPN: opcode 7 (P_CONTROL_HARD_RESET_CLIENT_V2) in the top five bits, then the
            // client's session id; the reply is opcode 8 (P_CONTROL_HARD_RESET_SERVER_V2) with the
            // server's session id, acknowledging the client's packet 0 of its session.
            if (request.Length >= 9 && request[0] >> 3 == 7)
            {
                var reply = new byte[26];
                reply[0] = (byte)((8 << 3) | (request[0] & 0x07));
                RandomBytes(8).CopyTo(reply, 1);
                reply[9] = 1;                                  // one acknowledged packet id (0)
                Array.Copy(request, 1, reply, 14, 8);          // the client's session id
                return reply;
            }
            return null;
        }

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            lock (Random) Random.NextBytes(bytes);
            return bytes;
        }
    }
}
