using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using FenbeVan;
using MsrLib;
using MsrLib.SigCap;
using Xunit;

namespace Enterprise.Tests.FenbeVanClient
{
    /// <summary>
    /// The test client's transports and codecs against small loopback listeners that answer as
    /// FigaroService (XML over HTTP, NVP over length-framed TCP) and the Direct-POI server would.
    /// </summary>
    public class FenbeVanTransportTests
    {
        [XmlRoot("devInfoRequest")]
        public class DevInfoProbe
        {
            public string lane { get; set; }
        }

        [XmlRoot("devInfoResponse")]
        public class DevInfoProbeResponse
        {
            public string model { get; set; }
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Answers one HTTP request with the given status, content type and body; returns what
        /// was received (path, content type, body).
        /// </summary>
        private static Task<string[]> ServeOneHttp(string prefix, int status, string contentType, string body)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            return Task.Run(() =>
            {
                try
                {
                    var ctx = listener.GetContext();
                    string received = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    var seen = new[] { ctx.Request.Url.AbsolutePath, ctx.Request.ContentType, received };
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    ctx.Response.KeepAlive = false;
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentType = contentType;
                    ctx.Response.ContentLength64 = data.Length;
                    ctx.Response.OutputStream.Write(data, 0, data.Length);
                    ctx.Response.Close();
                    return seen;
                }
                finally
                {
                    listener.Close();
                }
            });
        }

        [Fact]
        public void XmlTransport_PostsRequestAndReturnsReplyText()
        {
            int port = FreePort();
            var server = ServeOneHttp("http://127.0.0.1:" + port + "/", 200, "text/xml", "<POSResponse><Decision>A</Decision></POSResponse>");

            var transport = new FigaroXmlTransport("http://127.0.0.1:" + port);
            var reply = transport.SubmitRequest("<POSRequest><ClientId>10</ClientId></POSRequest>", CancellationToken.None);

            var seen = server.Result;
            Assert.Equal("<POSRequest><ClientId>10</ClientId></POSRequest>", seen[2]);
            Assert.StartsWith("text/xml", seen[1]);
            Assert.Equal("<POSResponse><Decision>A</Decision></POSResponse>", reply.RawMessage);
            Assert.Equal("application/xml", reply.Encoding);
        }

        [Fact]
        public void XmlTransport_ServerErrorStatusThrows()
        {
            int port = FreePort();
            var server = ServeOneHttp("http://127.0.0.1:" + port + "/", 500, "text/plain", "failed");

            var transport = new FigaroXmlTransport("http://127.0.0.1:" + port);
            Assert.Throws<WebException>(() => transport.SubmitRequest("<POSRequest/>", CancellationToken.None));
            server.Wait();
        }

        private static byte[] ReadExactly(NetworkStream s, int count)
        {
            var buf = new byte[count];
            for (int got = 0; got < count; )
            {
                int n = s.Read(buf, got, count - got);
                if (n == 0) throw new EndOfStreamException();
                got += n;
            }
            return buf;
        }

        /// <summary>
        /// Reads one big-endian length-framed request and answers with the framed reply (or, with
        /// a null reply, closes after a partial header).
        /// </summary>
        private static Task<byte[]> ServeOneNvp(TcpListener listener, string replyBody)
        {
            return Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    var s = client.GetStream();
                    int len = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ReadExactly(s, 4), 0));
                    byte[] body = ReadExactly(s, len);
                    if (replyBody == null)
                    {
                        s.Write(new byte[] { 0, 0 }, 0, 2);
                        return body;
                    }
                    byte[] reply = Encoding.UTF8.GetBytes(replyBody);
                    byte[] hdr = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(reply.Length));
                    s.Write(hdr, 0, 4);
                    s.Write(reply, 0, reply.Length);
                    return body;
                }
            });
        }

        private static byte[] Frame(string body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            var ms = new MemoryStream();
            ms.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(data.Length)), 0, 4);
            ms.Write(data, 0, data.Length);
            return ms.ToArray();
        }

        [Fact]
        public void NvpTransport_SendsFramedRequestAndReturnsReplyPositionedAfterHeader()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                string replyBody = "000000000EXAMPLECO       02 \u0002POS_RSP\u001cdecision=A\u001c";
                var server = ServeOneNvp(listener, replyBody);
                var transport = new FigaroNvpTransport((IPEndPoint)listener.LocalEndpoint, false);

                string requestBody = "000000000EXAMPLECO       02 \u0002POS_REQ\u001camount=1.00";
                var reply = transport.SubmitRequest(Frame(requestBody), CancellationToken.None);

                Assert.Equal(requestBody, Encoding.UTF8.GetString(server.Result));
                var ms = (MemoryStream)reply.RawMessage;
                Assert.Equal(4, ms.Position);
                Assert.Equal(replyBody, Encoding.UTF8.GetString(ms.ToArray(), 4, (int)ms.Length - 4));
                Assert.Equal("application/vnd.nvp", reply.Encoding);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void NvpTransport_PeerClosingMidHeaderIsReported()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var server = ServeOneNvp(listener, null);
                var transport = new FigaroNvpTransport((IPEndPoint)listener.LocalEndpoint, false);

                var e = Assert.Throws<Exception>(() => transport.SubmitRequest(Frame("x=1"), CancellationToken.None));
                Assert.Equal("Premature connection close", e.Message);
                server.Wait();
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void DirectPoi_PostsXmlToLanePathAndDecodesReply()
        {
            int port = FreePort();
            var server = ServeOneHttp("http://127.0.0.1:" + port + "/", 200, "text/xml; charset=utf-8",
                "<devInfoResponse><model>iSC250</model></devInfoResponse>");

            var factory = new DirectPoiCodecFactory(typeof(DevInfoProbe), typeof(DevInfoProbeResponse));
            var meta = new TestMessageCodecMeta { Encoding = "application/xml" };
            var request = factory.GetRequestCodec(meta).SerializeMessage(new DevInfoProbe { lane = "1" }, meta);

            var transport = new DirectPoiTransport("http://127.0.0.1:" + port + "/wsid/7/lane/1/poi/devInfo", "application/xml", null);
            var reply = transport.SubmitRequest(request.RawMessageData, CancellationToken.None);

            var seen = server.Result;
            Assert.Equal("/wsid/7/lane/1/poi/devInfo", seen[0]);
            Assert.Equal("application/xml", seen[1]);
            Assert.Equal("<devInfoRequest><lane>1</lane></devInfoRequest>", seen[2]);

            var replyMeta = new TestMessageCodecMeta { Encoding = reply.Encoding, TransportData = reply.TransportData };
            var codec = factory.GetResponseCodec(replyMeta);
            Assert.NotNull(codec);
            var decoded = codec.DeserializeResponse(reply.RawMessage, replyMeta);
            Assert.Equal("iSC250", ((DevInfoProbeResponse)decoded.ObjectMessage).model);
        }

        /// <summary>
        /// Each step of a flow is a new request to the same server; a response left open holds
        /// one of the host's two connections, so the third step would wait for ever.
        /// </summary>
        [Fact]
        public void Transports_ReleaseTheConnectionAfterEachReply()
        {
            int port = FreePort();
            string url = "http://127.0.0.1:" + port;
            var listener = new HttpListener();
            listener.Prefixes.Add(url + "/");
            listener.Start();
            var server = Task.Run(() =>
            {
                for (int i = 0; i < 6; i++)
                {
                    var ctx = listener.GetContext();
                    new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    byte[] data = Encoding.UTF8.GetBytes("<devInfoResponse><model>" + i + "</model></devInfoResponse>");
                    ctx.Response.ContentType = "application/xml";
                    ctx.Response.ContentLength64 = data.Length;
                    ctx.Response.OutputStream.Write(data, 0, data.Length);
                    ctx.Response.Close();
                }
            });
            try
            {
                var steps = Task.Run(() =>
                {
                    for (int i = 0; i < 3; i++)
                    {
                        new DirectPoiTransport(url + "/poi/devInfo", "application/xml", null).SubmitRequest(Encoding.UTF8.GetBytes("<devInfoRequest/>"), CancellationToken.None);
                        new FigaroXmlTransport(url).SubmitRequest("<POSRequest/>", CancellationToken.None);
                    }
                });
                Assert.True(steps.Wait(TimeSpan.FromSeconds(20)), "a later request never got a connection");
                server.Wait();
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void DirectPoi_RejectsWhatTheFormReportsAsErrors()
        {
            var factory = new DirectPoiCodecFactory(typeof(DevInfoProbe), typeof(DevInfoProbeResponse));
            // NVP has no Direct-POI codec: the form reports "No request codec found".
            Assert.Null(factory.GetRequestCodec(new TestMessageCodecMeta { Encoding = "application/vnd.nvp" }));
            // An empty Client URL leaves a bare path, which the transport refuses (Windows throws
            // UriFormatException, Mono reads it as a file URI); the form shows either in a box.
            var empty = Record.Exception(() => new DirectPoiTransport("" + "/poi/devInfo", "application/xml", null));
            Assert.True(empty is UriFormatException || empty is InvalidOperationException, "got " + empty);
            // A proxy is refused for a loopback target.
            Assert.Throws<InvalidOperationException>(() => new DirectPoiTransport("http://127.0.0.1:8090/poi/devInfo", "application/xml", "http://127.0.0.1:5080"));
        }

        [Fact]
        public void SigCap308200_RoundTripsPointsAndPenUps()
        {
            var points = new[] { new SigCapPoint(10, 300), new SigCapPoint(-5, 2), SigCapPoint.PenUp, new SigCapPoint(400, 7) };
            var encoding = new SigCapDataEncoding308200();

            byte[] data = encoding.Encode(new SimpleSigCapData(points));

            Assert.Equal(new byte[] { 0x30, 0x82, 0x00, 0x10 }, new[] { data[0], data[1], data[2], data[3] });
            Assert.Equal(points, encoding.Decode(data).GetDataPoints());
            Assert.Throws<FormatException>(() => encoding.Decode(new byte[] { 0x31, 0x82, 0, 0 }));
        }
    }
}
