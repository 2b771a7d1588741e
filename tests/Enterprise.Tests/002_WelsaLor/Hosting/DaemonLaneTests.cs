using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using MsrLib;
using MsrLib.Logging;
using WelsaLor;
using WelsaLor.Logging;
using Xunit;

namespace Enterprise.Tests.WelsaLorHosting
{
    /// <summary>
    /// The daemon as the service starts it: lanes from a LaneConfig.xml beside the program, an RBA
    /// terminal dialling in to the POI proxy listener and naming its workstation, and Direct-POI
    /// requests over loopback HTTP answered by the lane of that workstation.
    /// </summary>
    public sealed class DaemonLaneTests : IDisposable
    {
        private const string LaneConfig =
            "<laneConfigMap><lanes><lane id=\"0\" workstationId=\"POS7\" /></lanes></laneConfigMap>";

        private readonly string _laneConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LaneConfig.xml");
        private readonly string _savedLaneConfig;
        private readonly string _cards = Path.GetTempFileName();
        private readonly SusannaDaemon _daemon;
        private readonly Thread _terminal;
        private readonly int _httpPort;
        private readonly TcpListener _figaro = new TcpListener(IPAddress.Loopback, 0);
        private bool _stopped;

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public DaemonLaneTests()
        {
            _savedLaneConfig = File.Exists(_laneConfigPath) ? File.ReadAllText(_laneConfigPath) : null;
            File.WriteAllText(_laneConfigPath, LaneConfig);

            _figaro.Start();
            _httpPort = FreePort();
            int proxyPort = FreePort();
            var settings = new NameValueCollection
            {
                { "logLevel", "Warning" },
                { "multiLaneMode", "true" },
                { "mwePort", proxyPort.ToString() },
                { "listenAddress", "127.0.0.1" },
                { "listenPort", _httpPort.ToString() },
                { "server.hostname", "127.0.0.1" },
                { "server.port", ((IPEndPoint)_figaro.LocalEndpoint).Port.ToString() },
            };
            _daemon = new SusannaDaemon(new WelsaLorLogger("daemontest", MsrLogLevel.Warning, true), settings);
            _daemon.Start();

            MsrDeviceLane lane = MsrLibKernel.GetLane(_daemon.GetvirtualLaneID("POS7", 0), true);
            var attached = new ManualResetEvent(false);
            lane.DeviceAttached += (s, e) => attached.Set();
            _terminal = new Thread(() => global::RbaTerminal.Program.Main(new[]
            {
                "127.0.0.1", proxyPort.ToString(), "--poi-proxy", "--prop", "terminal.wsid=POS7",
                "--serial", "87654321", "--cards", _cards, "--once",
            }));
            _terminal.IsBackground = true;
            _terminal.Start();
            Assert.True(attached.WaitOne(30000), "the terminal was not attached");
        }

        private void StopDaemon()
        {
            if (_stopped)
                return;
            _stopped = true;
            _daemon.Stop();
            // The kernel facade keeps its initialized flag across Uninitialize; clear it so a later
            // Initialize registers the drivers again.
            typeof(MsrLibKernel).GetField("_initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }

        public void Dispose()
        {
            StopDaemon();
            _figaro.Stop();
            Assert.True(_terminal.Join(10000), "the terminal's connection outlived the daemon");
            if (_savedLaneConfig != null)
                File.WriteAllText(_laneConfigPath, _savedLaneConfig);
            else
                File.Delete(_laneConfigPath);
            File.Delete(_cards);
        }

        private T Post<T>(string path, string body)
        {
            var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + _httpPort + path);
            req.Method = "POST";
            req.ContentType = "application/xml";
            req.Proxy = null;
            req.Timeout = 30000;
            byte[] b = Encoding.UTF8.GetBytes(body);
            using (var s = req.GetRequestStream())
                s.Write(b, 0, b.Length);
            using (var rsp = (HttpWebResponse)req.GetResponse())
            using (var r = rsp.GetResponseStream())
                return (T)new XmlSerializer(typeof(T)).Deserialize(r);
        }

        private static int Status(WebException ex)
        {
            return (int)((HttpWebResponse)ex.Response).StatusCode;
        }

        [Fact]
        public void DevInfoAndLineDisplayAreAnsweredByTheLaneOfTheWorkstation()
        {
            int lane = _daemon.GetvirtualLaneID("POS7", 0);

            var info = Post<DevInfoResponse>("/wsid/POS7/lane/0/poi/devInfo", "<devInfoRequest/>");
            Assert.Equal("A", info.Decision);
            Assert.Equal(lane, info.LaneId);
            Assert.Equal("87654321", info.attributes.Single(a => a.detailClass == "device" && a.key == "SerialNumber").value);
            Assert.Equal("POS7", info.attributes.Single(a => a.detailClass == "prop" && a.key == "terminal.wsid").value);

            // The RBA lane has no line display of its own: its driver answers "not supported".
            var display = Post<LineDisplayResponse>("/wsid/POS7/lane/0/poi/lineDisplay", "<lineDisplayRequest/>");
            Assert.Equal("R", display.Decision);
            Assert.Equal("3140", display.ErrorCode);
            Assert.Equal(lane, display.LaneId);

            var unknown = Assert.Throws<WebException>(() => Post<DevInfoResponse>("/wsid/POS9/lane/0/poi/devInfo", "<devInfoRequest/>"));
            Assert.Equal(404, Status(unknown));
        }

        [Fact]
        public void StoppingTheDaemonClosesTheLanesFigaroLink()
        {
            using (Socket link = _figaro.AcceptSocket())
            {
                link.ReceiveTimeout = 10000;
                StopDaemon();

                // The link's opening handshake may still be unread; the end of the stream follows it.
                var buffer = new byte[4096];
                while (link.Receive(buffer) > 0)
                {
                }
            }
        }
    }
}
