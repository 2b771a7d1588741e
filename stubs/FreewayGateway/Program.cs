// Stands in for the Freeway payment gateway host (outside service): starts GatewayServer on
// 127.0.0.1 at the port given as the first argument (the optional second one delays each
// authorisation reply by that many milliseconds) and runs until Ctrl+C (or the process is ended).
// --dcc-rates <file> gives the currency conversion service its rate table (see DccRates).
using System;
using System.Linq;
using System.Threading;

namespace FreewayGateway
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port, delayMs = 0;
            int opt = Array.IndexOf(args, "--dcc-rates");
            DccRates rates = opt >= 0 && opt + 1 < args.Length ? DccRates.Load(args[opt + 1]) : null;
            if (opt >= 0)
                args = args.Where((a, i) => i != opt && i != opt + 1).ToArray();
            if (args.Length < 1 || !int.TryParse(args[0], out port) || port <= 0 || port > 65535
                || (args.Length > 1 && (!int.TryParse(args[1], out delayMs) || delayMs < 0)))
            {
                Console.Error.WriteLine("usage: FreewayGateway.exe <port> [replyDelayMs] [--dcc-rates <file>]");
                return 2;
            }

            using (var server = new GatewayServer(port) { ReplyDelay = TimeSpan.FromMilliseconds(delayMs) })
            {
                server.Authorizer.DccRates = rates;
                server.Start();
                Console.WriteLine("Freeway gateway stand-in on {0}", server.BaseUrl);
                Console.WriteLine("  freewayUrl  = {0}Freeway/", server.BaseUrl);
                Console.WriteLine("  cardStorUrl = {0}CardStor/CardStorService.asmx", server.BaseUrl);
                Console.WriteLine("  calretecUrl = {0}Freeway/Tempoe.asmx", server.BaseUrl);
                Console.WriteLine("  decryptionServiceUrl = {0}Tardis/tardis.asmx", server.BaseUrl);
                Console.WriteLine("  health check: {0}Freeway/HealthCheck.ashx", server.BaseUrl);

                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
