using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Atlas.Collections;
using Atlas.Http;
using MsrLib.Logging;
using WelsaLor;
using WelsaLor.TransFlow;
using Xunit;

namespace Enterprise.Tests.WelsaLorHosting
{
    /// <summary>
    /// The Direct-POI HTTP server over loopback: requests parsed by HttpServer (HttpMachine parser)
    /// and routed by HttpRequestRouter to the endpoint registered for their path; FCCServer logs
    /// each request with card-account credentials and personal fields masked.
    /// </summary>
    public class DirectPoiHttpServerTests
    {
        private sealed class NullLogger : IMsrLogger
        {
            public bool WillLog(MsrLogLevel level) { return false; }
            public void LogMessage(MsrLogLevel level, string message) { }
            public void LogMessage(MsrLogLevel level, string format, params object[] args) { }
        }

        private sealed class ListLogger : IMsrLogger
        {
            public readonly List<string> Lines = new List<string>();
            public bool WillLog(MsrLogLevel level) { return true; }
            public void LogMessage(MsrLogLevel level, string message) { lock (Lines) Lines.Add(message); }
            public void LogMessage(MsrLogLevel level, string format, params object[] args) { lock (Lines) Lines.Add(string.Format(format, args)); }
        }

        // Answers with the method, path and body it was given, so the test sees what was parsed.
        private sealed class EchoEndpoint : IHttpEndpoint
        {
            public void ProcessRequest(SimpleHttpContext ctx)
            {
                string body = Encoding.UTF8.GetString(ctx.Request.Body ?? new byte[0]);
                ctx.Response.ResponseBody = Encoding.UTF8.GetBytes(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " " + body);
                ctx.Response.WriteHeaders("200", "OK", null);
                ctx.Response.End();
            }
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static (int status, string body) Post(int port, string path, string body)
        {
            var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + path);
            req.Method = "POST";
            req.ContentType = "application/xml";
            req.Proxy = null;
            req.Timeout = 10000;
            byte[] b = Encoding.UTF8.GetBytes(body);
            using (var s = req.GetRequestStream())
                s.Write(b, 0, b.Length);
            HttpWebResponse rsp;
            try { rsp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { rsp = (HttpWebResponse)ex.Response; }
            using (rsp)
            using (var r = new StreamReader(rsp.GetResponseStream()))
                return ((int)rsp.StatusCode, r.ReadToEnd());
        }

        [Fact]
        public void PostIsRoutedToTheEndpointOfItsPathAndOtherPathsGet404()
        {
            var router = new HttpRequestRouter();
            router.AddEndpoint("/poi/", PathMatchMode.PrefixMatch, new EchoEndpoint());
            var server = new HttpServer(IPAddress.Loopback, 0, new NullLogger());
            server.Request += router.ProcessRequest;
            server.Start();
            try
            {
                var ok = Post(server.LocalPort, "/poi/devInfo", "<devInfoRequest/>");
                Assert.Equal(200, ok.status);
                Assert.Equal("POST /poi/devInfo <devInfoRequest/>", ok.body);

                var missing = Post(server.LocalPort, "/other/devInfo", "<x/>");
                Assert.Equal(404, missing.status);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void LoggedBeginPaymentHasCredentialsAndPersonalFieldsMasked()
        {
            var payment = new BeginPaymentRequest
            {
                ReceiptFormat = ReceiptDataFormat.us,
                SignatureFormat = SignatureFormatType.none,
                Template = new ServerRequestTemplate { POSRequest = new POSRequest { ClientId = "CLIENT42", BillTo_FirstName = "JANE", ReceiptFormat = ReceiptDataFormat.us } },
            };
            var sw = new StringWriter();
            using (var xw = XmlWriter.Create(sw, new XmlWriterSettings { OmitXmlDeclaration = true }))
                new XmlSerializer(typeof(BeginPaymentRequest)).Serialize(xw, payment);

            int port = FreePort();
            var logger = new ListLogger();
            var config = new HostConfig { FCCListenPort = port, JsonListenAddress = IPAddress.Loopback, AllowedOrigins = new string[0], LogAllRequests = true };
            var server = new FCCServer(config, logger, new EchoEndpoint(), "Direct-POI");
            server.Start();
            try
            {
                var rsp = Post(port, "/poi/beginPayment", sw.ToString());
                Assert.Equal(200, rsp.status);
                Assert.Contains("CLIENT42", rsp.body);
            }
            finally
            {
                server.Stop();
            }

            string logged;
            lock (logger.Lines)
                logged = logger.Lines.Single(l => l.StartsWith("Q: POST /poi/beginPayment"));
            Assert.Contains("XXXXXXXX", logged);
            Assert.DoesNotContain("CLIENT42", logged);
            Assert.DoesNotContain("JANE", logged);
        }
    }
}
