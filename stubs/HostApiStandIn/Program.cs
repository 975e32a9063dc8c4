// Stand-in host API and identity provider: mono HostApiStandIn.exe PORT [CLIENTS_FILE]
using System;
using System.IO;
using System.Threading;

namespace HostApiStandIn
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var port = int.Parse(args[0]);
            var clientsFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "clients.json");
            using (var server = new StandInServer(port, clientsFile))
            {
                server.Start();
                Console.WriteLine($"Host API and identity provider stand-in on http://127.0.0.1:{port}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
