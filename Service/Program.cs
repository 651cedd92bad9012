using System;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading;
using ZentaVik.Communication;

[assembly: InternalsVisibleTo("ZentaVik.Tests")]

namespace Service
{
    static class Program
    {
        /// <summary>
        /// Hosts the service at the address EventSender opens, until Ctrl+C (SIGINT).
        /// </summary>
        static void Main()
        {
            // The client's limits: 4 MiB messages, a session idle for days stays open.
            var binding = new NetNamedPipeBinding { MaxReceivedMessageSize = 4194304L, ReceiveTimeout = TimeSpan.FromDays(20) };
            using (var host = new ServiceHost(typeof(ZentaVikService), new Uri("net.pipe://localhost/ZentaVik6ServicePipe")))
            {
                host.AddServiceEndpoint(typeof(IZentaVikCom), binding, "CyherGhostPipe");
                host.Open();
                Console.WriteLine("ZentaVik service listening on net.pipe://localhost/ZentaVik6ServicePipe/CyherGhostPipe");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                stop.WaitOne();
                Console.WriteLine("ZentaVik service stopped");
            }
        }
    }
}
