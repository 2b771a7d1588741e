// Stands in for the Freeway payment gateway host (outside service): starts GatewayServer on
// 127.0.0.1 at the port given as the first argument and runs until Ctrl+C or end of input.
using System;
using System.Threading;

namespace FreewayGateway
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port) || port <= 0 || port > 65535)
            {
                Console.Error.WriteLine("usage: FreewayGateway.exe <port>");
                return 2;
            }

            using (var server = new GatewayServer(port))
            {
                server.Start();
                Console.WriteLine("Freeway gateway stand-in on {0}", server.BaseUrl);
                Console.WriteLine("  freewayUrl  = {0}Freeway/", server.BaseUrl);
                Console.WriteLine("  cardStorUrl = {0}CardStor/CardStorService.asmx", server.BaseUrl);
                Console.WriteLine("  calretecUrl = {0}Freeway/Tempoe.asmx", server.BaseUrl);
                Console.WriteLine("  health check: {0}Freeway/HealthCheck.ashx", server.BaseUrl);

                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                // Without a console (started by another process) the end of standard input stops it too.
                new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
                stop.WaitOne();
            }
            return 0;
        }
    }
}
