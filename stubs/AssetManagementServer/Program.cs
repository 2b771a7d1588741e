// Stand-in for the asset-management server (see AmaStandIn): start it on loopback from the command
// line, e.g. mono AssetManagementServer.exe --prefix http://127.0.0.1:8765/ --data ama-data --key KEY1
// [--store-terminal STORE:TERMINAL] [--commands commands.json]. Commands can also be queued while it
// runs: POST /admin/commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace AssetManagementServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var prefix = "http://127.0.0.1:8765/";
            var data = "ama-data";
            var keys = new List<string>();
            var storeTerminals = new List<string>();
            string commandsFile = null;

            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--prefix": prefix = args[i + 1]; break;
                    case "--data": data = args[i + 1]; break;
                    case "--key": keys.Add(args[i + 1]); break;
                    case "--store-terminal": storeTerminals.Add(args[i + 1]); break;
                    case "--commands": commandsFile = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine("Unknown option " + args[i]);
                        return 1;
                }
            }

            using (var server = new AmaStandIn(prefix, data, keys, storeTerminals))
            {
                if (commandsFile != null)
                {
                    foreach (JObject command in JArray.Parse(File.ReadAllText(commandsFile)))
                    {
                        server.AddCommand(command);
                    }
                }

                server.Start();
                Console.WriteLine($"Asset-management stand-in listening on {server.Prefix} (data in {Path.GetFullPath(data)})");

                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
