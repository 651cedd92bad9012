// Stand-in for Windows' netsh, for the commands the network helpers give it: "interface set
// interface NAME ENABLED|DISABLED", "interface ip set address NAME static ADDRESS MASK | dhcp" and
// "interface ipv6 set teredo STATE". It keeps what they set in netsh.state beside it
// ("key<TAB>value" lines: "interface NAME", "address NAME", "teredo").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NetshStandIn
{
    static class Program
    {
        static readonly string StateFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "netsh.state");

        static int Main(string[] args)
        {
            var state = File.Exists(StateFile)
                ? File.ReadAllLines(StateFile).Select(line => line.Split('\t')).ToDictionary(pair => pair[0], pair => pair[1])
                : new Dictionary<string, string>();
            var command = string.Join(" ", args.Take(4)).ToLowerInvariant();
            if (args.Length == 5 && command.StartsWith("interface set interface "))
                state["interface " + args[3]] = args[4].ToUpperInvariant();
            else if (args.Length == 8 && command == "interface ip set address" && args[5] == "static")
                state["address " + args[4]] = "static " + args[6] + " " + args[7];
            else if (args.Length == 6 && command == "interface ip set address" && args[5] == "dhcp")
                state["address " + args[4]] = "dhcp";
            else if (args.Length == 5 && command == "interface ipv6 set teredo")
                state["teredo"] = args[4];
            else
            {
                Console.WriteLine("The following command was not found: " + string.Join(" ", args) + ".");
                return 1;
            }
            File.WriteAllLines(StateFile, state.Select(pair => pair.Key + "\t" + pair.Value));
            Console.WriteLine("Ok.");
            return 0;
        }
    }
}
