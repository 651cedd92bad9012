// Stand-in for FirewallHelper.exe, the tool that sets the kill switch's layers and filters in the
// Windows firewall. It keeps them in FirewallHelper.state beside it ("layer LID kind" and
// "filter FID LID what" lines). Every change prints the command line that undoes it, which the
// callers store and replay; a new layer's line carries its id (-LID n). An unknown layer, filter or
// command is reported as "ERR: STATUSCODE IS ..." with exit code 1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FirewallHelperStandIn
{
    static class Program
    {
        const string LayerNotFound = "0x80320007", FilterNotFound = "0x80320003", InvalidCommand = "0x80320025";
        static readonly string StateFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FirewallHelper.state");

        static int Main(string[] args)
        {
            var state = File.Exists(StateFile) ? File.ReadAllLines(StateFile).ToList() : new List<string>();
            var command = args.Length > 0 ? args[0].ToLowerInvariant() : string.Empty;
            var lid = Get(args, "-LID");
            var layerExists = state.Contains("layer " + lid + " lockV4") || state.Contains("layer " + lid + " lockV6") || state.Contains("layer " + lid + " empty");
            string filter = null;
            switch (command)
            {
                case "-lockv4":
                case "-lockv6":
                case "-addemptylayer":
                    var newLid = NextId(state, "layer ");
                    state.Add("layer " + newLid + " " + (command == "-addemptylayer" ? "empty" : args[0].Substring(1)));
                    Save(state);
                    return Print("-removelayer -LID " + newLid);
                case "-lockport":
                    filter = "blockport " + Get(args, "-PORT");
                    break;
                case "-addexceptionv4":
                case "-addexceptionv6":
                    filter = "permit" + command.Substring(13).ToUpperInvariant() + " " + Get(args, "-IP") + "/" + Get(args, "-MASK");
                    break;
                case "-addexceptionifv4":
                case "-addexceptionifv6":
                    filter = "permitIF" + command.Substring(15).ToUpperInvariant() + " " + Get(args, "-IDX");
                    break;
                case "-removefilter":
                    var removed = state.RemoveAll(line => line.StartsWith("filter " + Get(args, "-FID") + " " + lid + " "));
                    Save(state);
                    return removed > 0 ? 0 : Error(FilterNotFound);
                case "-removelayer":
                    if (!layerExists)
                        return Error(LayerNotFound);
                    // The layer goes with its filters.
                    state.RemoveAll(line => line.StartsWith("layer " + lid + " ") || line.Split(' ').ElementAtOrDefault(2) == lid && line.StartsWith("filter "));
                    Save(state);
                    return 0;
                default:
                    return Error(InvalidCommand);
            }
            if (!layerExists)
                return Error(LayerNotFound);
            var fid = NextId(state, "filter ");
            state.Add("filter " + fid + " " + lid + " " + filter);
            Save(state);
            return Print("-removefilter -LID " + lid + " -FID " + fid);
        }

        /// <summary>The value after the switch; empty when it is missing or another switch follows.</summary>
        static string Get(string[] args, string name)
        {
            var index = Array.FindIndex(args, arg => arg.Equals(name, StringComparison.OrdinalIgnoreCase));
            return index >= 0 && index + 1 < args.Length && !args[index + 1].StartsWith("-") ? args[index + 1] : string.Empty;
        }

        static int NextId(List<string> state, string kind)
        {
            return state.Where(line => line.StartsWith(kind)).Select(line => int.Parse(line.Split(' ')[1])).DefaultIfEmpty(0).Max() + 1;
        }

        static void Save(List<string> state) => File.WriteAllLines(StateFile, state);

        static int Print(string undoLine)
        {
            Console.Write(undoLine + "\r\n");
            return 0;
        }

        static int Error(string statusCode)
        {
            Console.Write("ERR: STATUSCODE IS " + statusCode + "\r\n");
            return 1;
        }
    }
}
