// Stands in for an RBA payment terminal on the network: dials in over TCP to the host and port given
// (the kernel's NetworkDeviceListener, or with --poi-proxy its PoiProxyDeviceListener, to which it
// first sends the proxy's init message with its device properties), then runs the terminal on that
// connection; when the connection ends it dials again (unless --once).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RbaTerminal
{
    public static class Program
    {
        private const string Usage =
            "usage: RbaTerminal.exe [host] <port> [--cards <file>|-] [--poi-proxy] [--prop <key>=<value>]...\n" +
            "         [--serial <8 chars>] [--rba-version <vvvv>] [--pen] [--ack-timeout <ms>] [--once]\n" +
            "  Dials in to host:port (default host 127.0.0.1) as an RBA terminal and answers the RBA driver.\n" +
            "  --cards     card input, one line a sale (default - = stdin):\n" +
            "                ;4111111111111111=25121011000012345678?       swiped track 2\n" +
            "                %B4111111111111111^DOE/JOHN^2512101?;4111111111111111=2512101?   both tracks\n" +
            "                4111111111111111 2512                         keyed PAN and expiry (YYMM)\n" +
            "              optional words: pin=1234  cashback=<cents>  tap; a line 'cancel' presses cancel\n" +
            "  --poi-proxy send the POI proxy init message first (properties Host, DevicePath, Driver=rba;\n" +
            "              --prop adds or replaces one)\n" +
            "  --serial    unit serial number (default 12345678); --rba-version: unit data field 8 (default 2300)\n" +
            "  --pen       report a signature pen (the driver then asks for signatures)\n" +
            "  --spin-the-bin  Spin-the-BIN mode: each card is offered in a 19. request and held until the host\n" +
            "              answers it, before the 50. (a card read before the amount is known needs this)\n" +
            "  --ack-timeout  ms to wait for an ACK before sending again (default 15000)\n" +
            "  --once      exit when the connection ends instead of dialling again";

        public static int Main(string[] args)
        {
            string host = "127.0.0.1", cardsPath = "-";
            int port = 0, ackTimeout = 15000;
            bool poiProxy = false, once = false;
            var state = new TerminalState();
            var props = new Dictionary<string, string>();
            var positional = new List<string>();
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--help": case "-h": case "-?":
                            Console.WriteLine(Usage);
                            return 0;
                        case "--cards": cardsPath = args[++i]; break;
                        case "--poi-proxy": poiProxy = true; break;
                        case "--prop":
                            string[] kv = args[++i].Split(new[] { '=' }, 2);
                            props[kv[0]] = kv.Length > 1 ? kv[1] : "";
                            break;
                        case "--serial": state.Serial = args[++i]; break;
                        case "--rba-version": state.RbaVersion = args[++i]; break;
                        case "--pen": state.Pen = true; break;
                        case "--spin-the-bin": state.SetConfig("5", "2", "1"); break;
                        case "--ack-timeout": ackTimeout = int.Parse(args[++i]); break;
                        case "--once": once = true; break;
                        default: positional.Add(args[i]); break;
                    }
                }
                if (positional.Count == 2)
                    host = positional[0];
                if (positional.Count < 1 || positional.Count > 2 || !int.TryParse(positional[positional.Count - 1], out port) || port <= 0 || port > 65535)
                    throw new FormatException();
            }
            catch (Exception)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            if (!props.ContainsKey("Host")) props["Host"] = Environment.MachineName;
            if (!props.ContainsKey("DevicePath")) props["DevicePath"] = "RBA-" + state.Serial;
            if (!props.ContainsKey("Driver")) props["Driver"] = "rba";

            TextReader input = cardsPath == "-" ? Console.In : new StreamReader(cardsPath);
            var cards = new CardSource(input, Log);
            var terminal = new Terminal(state, cards, Log);
            bool waitingLogged = false;
            while (true)
            {
                TcpClient client;
                try
                {
                    client = new TcpClient(host, port) { NoDelay = true };
                }
                catch (SocketException ex)
                {
                    if (!waitingLogged)
                        Log("Cannot reach " + host + ":" + port + " (" + ex.Message + "), trying every second");
                    waitingLogged = true;
                    Thread.Sleep(1000);
                    continue;
                }
                waitingLogged = false;
                Log("Connected to " + host + ":" + port + (poiProxy ? " (POI proxy)" : ""));
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    if (poiProxy)
                    {
                        byte[] init = PoiProxyInit(props);
                        stream.Write(init, 0, init.Length);
                    }
                    terminal.Run(new RbaLink(stream, Log) { AckTimeoutMs = ackTimeout });
                }
                Log("Connection closed");
                lock (state) { state.Online = false; state.InTransaction = false; }
                if (once)
                    return 0;
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Magic "POIPROXY" (UInt64, little-endian), Int32 length, then the init message: UInt16 type 1,
        /// UInt16 version 1, Int32 flags 2 (no reply), Int32 reserved, Int32 property count, and each
        /// key and value as a variable-length count (7 bits a byte, high bit = more) and UTF-8 bytes.
        /// </summary>
        private static byte[] PoiProxyInit(Dictionary<string, string> props)
        {
            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            w.Write((ushort)1);
            w.Write((ushort)1);
            w.Write(2);
            w.Write(0);
            w.Write(props.Count);
            foreach (var p in props)
            {
                WriteString(w, p.Key);
                WriteString(w, p.Value);
            }
            w.Flush();
            var all = new MemoryStream();
            var aw = new BinaryWriter(all);
            aw.Write(0x504F4950524F5859UL);
            aw.Write((int)body.Length);
            aw.Write(body.ToArray());
            aw.Flush();
            return all.ToArray();
        }

        private static void WriteString(BinaryWriter w, string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s);
            var groups = new List<byte>();
            int n = b.Length;
            do
            {
                groups.Insert(0, (byte)(n & 0x7F));
                n >>= 7;
            } while (n > 0);
            for (int i = 0; i < groups.Count - 1; i++)
                groups[i] |= 0x80;
            w.Write(groups.ToArray());
            w.Write(b);
        }

        private static readonly object LogLock = new object();

        private static void Log(string message)
        {
            lock (LogLock)
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + message);
        }
    }
}
