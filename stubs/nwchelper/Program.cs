// Stand-in for nwchelper.exe, which disables (/disable) and enables again (/enable) all network
// cards on Windows before Vista, the kill switch's fallback there. The cards it disabled (this
// machine's adapters, loopback left out) are kept in nwchelper.state beside it; /enable turns those
// back on and empties it.
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

namespace NwcHelperStandIn
{
    static class Program
    {
        static readonly string StateFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nwchelper.state");

        static int Main(string[] args)
        {
            var disabled = File.Exists(StateFile) ? File.ReadAllLines(StateFile) : new string[0];
            switch (args.FirstOrDefault()?.ToLowerInvariant())
            {
                case "/disable":
                    var cards = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(card => card.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        .Select(card => card.Name);
                    File.WriteAllLines(StateFile, disabled.Union(cards));
                    foreach (var card in cards.Except(disabled))
                        Console.WriteLine("DISABLED " + card);
                    return 0;
                case "/enable":
                    File.WriteAllLines(StateFile, new string[0]);
                    foreach (var card in disabled)
                        Console.WriteLine("ENABLED " + card);
                    return 0;
                default:
                    Console.WriteLine("usage: nwchelper /disable | /enable");
                    return 1;
            }
        }
    }
}
