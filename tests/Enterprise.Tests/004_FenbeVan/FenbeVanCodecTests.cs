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
using Synolix.Codec.Standard;
using WelsaLor;
using Xunit;

namespace Enterprise.Tests.FenbeVanClient
{
    /// <summary>
    /// A credit sale through the test client's own codecs and transports, against loopback
    /// listeners that answer as FigaroService does (POSResponse XML over HTTP; a Standard
    /// POS_RSP message in a 4-byte big-endian frame over TCP).
    /// </summary>
    public class FenbeVanCodecTests
    {
        private static POSRequest Sale()
        {
            // ReceiptFormat is set: 002's POSRequest.ShouldSerializeReceiptFormat tests against None,
            // so its XmlIgnore default (unspecified) does not serialize.
            return new POSRequest { ClientId = "3101", StoreId = "1234", TerminalId = "7", MerchantReferenceCode = "ABC123", RequestType = POSRequestType.Sale, ReceiptFormat = ReceiptDataFormat.us };
        }

        [Fact]
        public void XmlSale_RoundTripsThroughFigaroXmlTransport()
        {
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            int p = ((IPEndPoint)port.LocalEndpoint).Port;
            port.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + p + "/");
            listener.Start();
            var server = Task.Run(() =>
            {
                var ctx = listener.GetContext();
                var req = (POSRequest)new XmlSerializer(typeof(POSRequest)).Deserialize(ctx.Request.InputStream);
                var sw = new StringWriter();
                new XmlSerializer(typeof(POSResponse)).Serialize(sw, new POSResponse { Decision = "A", ReceiptText = "SALE " + req.MerchantReferenceCode });
                byte[] data = Encoding.UTF8.GetBytes(sw.ToString());
                ctx.Response.ContentType = "text/xml";
                ctx.Response.ContentLength64 = data.Length;
                ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.Close();
            });
            try
            {
                var meta = new TestMessageCodecMeta { Encoding = "application/xml" };
                var factory = new PosRequestCodecFactory();
                var request = factory.GetRequestCodec(meta).SerializeMessage(Sale(), meta);

                var reply = new FigaroXmlTransport("http://127.0.0.1:" + p).SubmitRequest(request.RawMessageData, CancellationToken.None);
                var decoded = factory.GetResponseCodec(new TestMessageCodecMeta { Encoding = reply.Encoding }).DeserializeResponse(reply.RawMessage, meta);

                server.Wait();
                var rsp = (POSResponse)decoded.ObjectMessage;
                Assert.Equal("A", rsp.Decision);
                Assert.Equal("SALE ABC123", rsp.ReceiptText);
                Assert.Contains("<Decision>A</Decision>", decoded.TextMessage);
            }
            finally
            {
                listener.Close();
            }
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

        [Fact]
        public void NvpSale_RoundTripsThroughFigaroNvpTransport()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var server = Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    var s = client.GetStream();
                    int len = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ReadExactly(s, 4), 0));
                    var md = new StandardMessageData();
                    StandardCodecUtil.ParseStandardMessage(ReadExactly(s, len), md);
                    var req = (POSRequest)new POSRequestCodec().Decode(md);

                    var body = new MemoryStream();
                    new POSResponseCodec().Encode(body, new POSResponse { Decision = "A", ReceiptText = "SALE " + req.MerchantReferenceCode },
                        new StandardCookieData { HeaderData = md.HeaderData });
                    byte[] data = body.ToArray();
                    s.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(data.Length)), 0, 4);
                    s.Write(data, 0, data.Length);
                    return md;
                }
            });
            try
            {
                var meta = new TestMessageCodecMeta { Encoding = "application/vnd.nvp" };
                meta.TransportData["meta"] = new FenbeVan.Formatters.MessageMetadata { InterfaceName = "EXAMPLECO", TransportData = "NVP Transport Data" };
                var factory = new PosRequestCodecFactory();
                var request = factory.GetRequestCodec(meta).SerializeMessage(Sale(), meta);

                var transport = new FigaroNvpTransport((IPEndPoint)listener.LocalEndpoint, false);
                var reply = transport.SubmitRequest(request.RawMessageData, CancellationToken.None);
                var decoded = factory.GetResponseCodec(new TestMessageCodecMeta { Encoding = reply.Encoding }).DeserializeResponse(reply.RawMessage, meta);

                var sent = server.Result;
                Assert.Equal("POS_REQ", sent.FunctionCode);
                Assert.Contains("EXAMPLECO", sent.HeaderData);
                var rsp = (POSResponse)decoded.ObjectMessage;
                Assert.Equal("A", rsp.Decision);
                Assert.Equal("SALE ABC123", rsp.ReceiptText);
                Assert.Contains("decision=A", decoded.TextMessage);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void SignatureFormats_CarryThePointsTheClientDecodes()
        {
            var points = new[] { new SigCapPoint(10, 10), new SigCapPoint(60, 40), SigCapPoint.PenUp, new SigCapPoint(20, 50) };
            var scd = new SimpleSigCapData(points);

            Assert.Equal("SCD1::0:0:10,10;60,40;-1,-1;20,50", SignatureUtil.SerializeSignature(scd, SignatureFormatType.scd1));
            Assert.Equal("SCD1::0:0:10,10;60,40;-1,-1;20,50",
                Encoding.ASCII.GetString(Convert.FromBase64String(SignatureUtil.SerializeSignature(scd, SignatureFormatType.oldpoints))));
            Assert.Equal(points, new SigCapDataEncoding308200().Decode(
                Convert.FromBase64String(SignatureUtil.SerializeSignature(scd, SignatureFormatType.sde308200))).GetDataPoints());
            using (var png = System.Drawing.Image.FromStream(new MemoryStream(Convert.FromBase64String(SignatureUtil.SerializeSignature(scd, SignatureFormatType.png)))))
            {
                Assert.Equal(61, png.Width);
                Assert.Equal(51, png.Height);
            }
            Assert.Equal("", SignatureUtil.SerializeSignature(scd, SignatureFormatType.suppressed));
            Assert.Throws<NotSupportedException>(() => SignatureUtil.SerializeSignature(scd, SignatureFormatType.sigbin2));
        }
    }
}
