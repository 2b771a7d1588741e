using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using OperaServiceLibrary.HttpStreamProxy;
using WelsaLor.Utilities;
using Xunit;

namespace Enterprise.Tests.OperaServiceLibrary.Interfaces
{
    /// <summary>
    /// The stream proxy relays an HTTP request to the device socket registered under the request's
    /// workstationId and answers with the device's reply. The proxy classes are joined as
    /// OperaService.StartHttpStreamProxy joins them, but both sides run without TLS: the device
    /// listener takes its certificate from the machine store only, and the HTTPS server differs from
    /// HttpStreamProxyServer only in the server it creates; the relay is the same code.
    /// </summary>
    public sealed class HttpStreamProxyTests : IDisposable
    {
        private readonly PlainConnections _connections;
        private readonly int _devicePort = FigaroGatewayHost.FreePort();
        private readonly int _httpPort = FigaroGatewayHost.FreePort();

        /// <summary>The device listener without its TLS certificate.</summary>
        private sealed class PlainConnections : HttpStreamProxyConnections
        {
            public PlainConnections(Logger logger) : base(logger) { }
            protected override void OnStart() { }
            protected override NetworkStreamEx CreateStream(Socket socket) => new NetworkStreamEx(socket);
        }

        public HttpStreamProxyTests()
        {
            var logger = new Logger(false);
            _connections = new PlainConnections(logger)
            {
                logger = logger,
                ListenAddress = IPAddress.Loopback,
                port = _devicePort,
                RequestHandler = new HttpStreamProxyHandler(),
                entryTitle = "httpStreamProxy"
            };
            _connections.Start();
            new HttpStreamProxyServer(_connections, IPAddress.Loopback, _httpPort, logger, true).Start();
        }

        public void Dispose() => _connections.Close();

        private static void WriteInt(Stream s, int value)
        {
            byte[] b = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value));
            s.Write(b, 0, 4);
        }

        private static int ReadInt(BinaryReader r) => IPAddress.NetworkToHostOrder(r.ReadInt32());

        [Fact]
        public void RequestIsRelayedToTheWorkstationsDeviceAndItsReplyAnswered()
        {
            using (var device = new TcpClient())
            {
                device.Connect(IPAddress.Loopback, _devicePort);
                NetworkStream ns = device.GetStream();
                byte[] hello = Encoding.UTF8.GetBytes("WS7");
                WriteInt(ns, hello.Length);
                ns.Write(hello, 0, hello.Length);

                string header = null, body = null;
                var answer = Task.Run(() =>
                {
                    var r = new BinaryReader(ns);
                    ReadInt(r);
                    r.ReadInt32();
                    header = Encoding.UTF8.GetString(r.ReadBytes(ReadInt(r)));
                    body = Encoding.UTF8.GetString(r.ReadBytes(ReadInt(r)));
                    byte[] rh = Encoding.UTF8.GetBytes("Content-Type: text/plain\r\nX-Device: WS7\r\n");
                    byte[] rb = Encoding.UTF8.GetBytes("echo " + body);
                    var msg = new MemoryStream();
                    msg.Write(new byte[4], 0, 4);
                    WriteInt(msg, rh.Length);
                    msg.Write(rh, 0, rh.Length);
                    WriteInt(msg, rb.Length);
                    msg.Write(rb, 0, rb.Length);
                    WriteInt(ns, (int)msg.Length);
                    msg.WriteTo(ns);
                });

                using (var web = new WebClient())
                {
                    string url = "http://127.0.0.1:" + _httpPort + "/poi/x?workstationId=WS7";
                    string reply = null;
                    // The device is joined to the pool on the listener's own thread, after its hello.
                    for (int i = 0; reply == null; i++)
                    {
                        web.Headers[HttpRequestHeader.ContentType] = "text/plain";
                        try { reply = web.UploadString(url, "hello device"); }
                        catch (WebException ex) when (i < 40 && ((HttpWebResponse)ex.Response)?.StatusCode == HttpStatusCode.BadRequest) { System.Threading.Thread.Sleep(50); }
                    }
                    Assert.True(answer.Wait(5000));
                    Assert.Equal("POST /poi/x?workstationId=WS7 HTTP/1.1\r\nContent-Type: text/plain\r\n", header);
                    Assert.Equal("echo hello device", reply);
                    Assert.Equal("WS7", web.ResponseHeaders["X-Device"]);
                }
            }
        }
    }
}
