// Stand-in for openvpn.exe, the OpenVPN client (Debian's openvpn rejects the Windows-only options
// the engine passes). It takes the engine's command line, loads the certificates, opens the
// management interface on the given port, waits for "hold release", asks for the credentials and
// checks them against its own user list (openvpn-users.txt beside it, one "user password" a line),
// answers "bytecount" and "state on" with real counts of the bytes it has sent and received there,
// prints the lines openvpn prints for success, auth failure and exit, and exits when killed or
// told to ("signal SIGTERM").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace OpenVpnStandIn
{
    static class Program
    {
        static long _received, _sent;
        static StreamWriter _writer;
        static readonly object WriteLock = new object();
        static bool _stateOn;
        static Dictionary<string, List<string>> _options;

        static int Main(string[] args)
        {
            Log("OpenVPN stand-in " + string.Join(" ", args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)));
            _options = ParseOptions(args);
            foreach (var (option, marker) in new[] { ("ca", "CERTIFICATE"), ("cert", "CERTIFICATE"), ("key", "PRIVATE KEY") })
            {
                var file = Option(option, 0);
                // The stub only looks for the PEM markers in each file, while openvpn parses the
                // certificates and the key, so a dummy body passes here.
                if (file == null || !File.Exists(file) || !File.ReadAllText(file).Contains("-----BEGIN") || !File.ReadAllText(file).Contains(marker))
                {
                    Log($"Cannot load {option} file {file}");
                    return Fatal();
                }
            }
            if (Option("http-proxy", 2) is string proxyAuthFile && File.ReadAllLines(proxyAuthFile).Length < 2)
            {
                Log("Error: could not read http-proxy auth file " + proxyAuthFile);
                return Fatal();
            }

            var listener = new TcpListener(IPAddress.Parse(Option("management", 0)), int.Parse(Option("management", 1)));
            try
            {
                listener.Start();
            }
            catch (SocketException ex)
            {
                Log($"Socket bind failed on local address [AF_INET]{listener.LocalEndpoint}: {ex.Message}");
                return Fatal();
            }
            Log("MANAGEMENT: TCP Socket listening on [AF_INET]" + listener.LocalEndpoint);
            using (var client = listener.AcceptTcpClient())
            {
                listener.Stop();
                Log("MANAGEMENT: Client connected from [AF_INET]" + client.Client.RemoteEndPoint);
                var stream = client.GetStream();
                _writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                Send(">INFO:OpenVPN Management Interface Version 5 -- type 'help' for more info");
                if (_options.ContainsKey("management-hold"))
                {
                    Send(">HOLD:Waiting for hold release:0");
                }
                else
                {
                    new Thread(Connect).Start();
                }
                string user = null, line;
                while ((line = ReadLine(stream)) != null)
                {
                    var words = SplitCommand(line);
                    switch (words.FirstOrDefault())
                    {
                        case "bytecount":
                            var interval = int.Parse(words[1]);
                            // These counts are bytes on the management connection, while openvpn's
                            // BYTECOUNT reports the tunnel's traffic.
                            new Thread(() => { while (true) { Thread.Sleep(interval * 1000); Send($">BYTECOUNT:{Interlocked.Read(ref _received)},{Interlocked.Read(ref _sent)}"); } }) { IsBackground = true }.Start();
                            Send("SUCCESS: bytecount interval changed");
                            break;
                        case "state":
                            // A bare 'state' with no argument throws here, whereas openvpn answers
                            // it with the current state.
                            _stateOn = words[1] == "on";
                            Send("SUCCESS: real-time state notification set to " + words[1].ToUpperInvariant());
                            break;
                        case "hold":
                            Send("SUCCESS: hold release succeeded");
                            new Thread(Connect).Start();
                            break;
                        case "username":
                            user = words[2];
                            Send($"SUCCESS: '{words[1]}' username entered, but not yet verified");
                            break;
                        case "password":
                            Send($"SUCCESS: '{words[1]}' password entered, but not yet verified");
                            Authenticate(user, words[2]);
                            break;
                        case "signal":
                            Log($"{words[1]}[hard,] received, process exiting");
                            State("EXITING", "SIGTERM");
                            Environment.Exit(0);
                            break;
                        default:
                            Send("ERROR: unknown command, enter 'help' for more options");
                            break;
                    }
                }
            }
            // openvpn keeps running when the management client leaves; it waits to be killed.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        static void Connect()
        {
            State("CONNECTING", "");
            Log($"TCP/UDP: Preparing socket to [AF_INET]{Option("remote", 0)}:{Option("remote", 1)}");
            if (_options.ContainsKey("auth-user-pass"))
            {
                Send(">PASSWORD:Need 'Auth' username/password");
            }
            else
            {
                Connected();
            }
        }

        static void Authenticate(string user, string password)
        {
            var users = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "openvpn-users.txt");
            // Credentials are checked against a local list beside the stub, whereas openvpn hands
            // them to the server, which decides.
            var known = File.Exists(users) && File.ReadAllLines(users).Any(l => l == user + " " + password);
            if (!known)
            {
                Send(">PASSWORD:Verification Failed: 'Auth'");
                Log("AUTH: Received control message: AUTH_FAILED");
                Log("SIGTERM[soft,auth-failure] received, process exiting");
                State("EXITING", "auth-failure");
                Environment.Exit(1);
            }
            Connected();
        }

        static void Connected()
        {
            State("AUTH", "");
            State("GET_CONFIG", "");
            // The tunnel address is fixed here, unlike openvpn, which reports the one the server
            // assigns.
            State("ASSIGN_IP", "", "10.8.0.2");
            State("ADD_ROUTES", "");
            Log("Initialization Sequence Completed");
            State("CONNECTED", "SUCCESS", "10.8.0.2", Option("remote", 0), Option("remote", 1));
        }

        /// <summary>Options as openvpn reads them: each "--name" with the values up to the next option.</summary>
        static Dictionary<string, List<string>> ParseOptions(string[] args)
        {
            var options = new Dictionary<string, List<string>>();
            List<string> current = null;
            foreach (var arg in args)
            {
                if (arg.StartsWith("--"))
                {
                    var name = arg.Substring(2);
                    if (!options.TryGetValue(name, out current)) options[name] = current = new List<string>();
                }
                else
                {
                    current?.Add(arg);
                }
            }
            return options;
        }

        static string Option(string name, int index)
        {
            return _options.TryGetValue(name, out var values) && values.Count > index ? values[index] : null;
        }

        /// <summary>One line read byte by byte, so every byte received is counted.</summary>
        static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != -1)
            {
                Interlocked.Increment(ref _received);
                if (b == '\n') return line.ToString().TrimEnd('\r');
                line.Append((char)b);
            }
            return line.Length > 0 ? line.ToString() : null;
        }

        /// <summary>A management command's words; quoted words keep their spaces, backslash escapes the next character.</summary>
        static List<string> SplitCommand(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false, inWord = false;
            for (var i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (c == '\\' && i + 1 < line.Length) { word.Append(line[++i]); inWord = true; }
                else if (c == '"') { quoted = !quoted; inWord = true; }
                else if (c == ' ' && !quoted) { if (inWord) words.Add(word.ToString()); word.Clear(); inWord = false; }
                else { word.Append(c); inWord = true; }
            }
            if (inWord) words.Add(word.ToString());
            return words;
        }

        static void State(string state, string description, string localIp = "", string remoteIp = "", string remotePort = "")
        {
            if (_stateOn)
            {
                Send($">STATE:{DateTimeOffset.UtcNow.ToUnixTimeSeconds()},{state},{description},{localIp},{remoteIp},{remotePort},,");
            }
        }

        static void Send(string line)
        {
            lock (WriteLock)
            {
                _writer.WriteLine(line);
                Interlocked.Add(ref _sent, Encoding.ASCII.GetByteCount(line) + _writer.NewLine.Length);
            }
        }

        static int Fatal()
        {
            Log("Exiting due to fatal error");
            return 1;
        }

        static void Log(string line)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}");
        }
    }
}
