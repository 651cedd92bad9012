// Stand-in for nvspbind.exe, which enables and disables protocol bindings on a network adapter:
// "ADAPTER /d COMPONENT|*" disables, "ADAPTER /e COMPONENT|*" enables, "ADAPTER" alone lists them.
// The bindings are kept in nvspbind.state beside it ("adapter component enabled|disabled"); an
// adapter not seen before has the bindings Windows gives a new adapter, all enabled.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NvspBindStandIn
{
    static class Program
    {
        static readonly string StateFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nvspbind.state");
        static readonly string[] NewAdapterBindings = { "ms_msclient", "ms_server", "ms_pacer", "ms_tcpip", "ms_tcpip6", "ms_lltdio", "ms_rspndr" };

        static int Main(string[] args)
        {
            if (args.Length != 1 && (args.Length != 3 || args[1] != "/d" && args[1] != "/e"))
            {
                Console.WriteLine("usage: nvspbind ADAPTER [/d|/e COMPONENT|*]");
                return 1;
            }
            var state = File.Exists(StateFile) ? File.ReadAllLines(StateFile).ToList() : new List<string>();
            var adapter = args[0];
            if (!state.Any(line => line.StartsWith(adapter + " ")))
                state.AddRange(NewAdapterBindings.Select(component => adapter + " " + component + " enabled"));
            for (var i = 0; i < state.Count; i++)
            {
                var parts = state[i].Split(' ');
                if (parts[0] == adapter && args.Length == 3 && (args[2] == "*" || args[2] == parts[1]))
                    state[i] = adapter + " " + parts[1] + (args[1] == "/e" ? " enabled" : " disabled");
                if (parts[0] == adapter)
                    Console.WriteLine(state[i].Substring(adapter.Length + 1));
            }
            File.WriteAllLines(StateFile, state);
            return 0;
        }
    }
}
