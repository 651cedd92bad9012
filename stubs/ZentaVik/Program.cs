// Stand-in for ZentaVik.exe, the WPF client, which is not rebuilt here: it prints the command line
// it was started with, so the launcher's hand-over can be seen.
using System;

namespace ZentaVikStandIn
{
    static class Program
    {
        static void Main()
        {
            Console.WriteLine(Environment.CommandLine);
        }
    }
}
