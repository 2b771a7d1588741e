using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Atlas.Http;
using MsrLib.Logging;
using OperaServiceLibrary.Http;
using Xunit;

namespace Enterprise.Tests.OperaServiceLibrary.Interfaces
{
    /// <summary>
    /// The forward proxy of httpProxyPort (HttpProxyServer behind an FCCServer, as OperaService
    /// starts it): a GET in absolute form to a permitted host is relayed and its answer returned;
    /// a host outside the whitelist and the local subnets is refused with 403.
    /// </summary>
    public class ForwardProxyTests : IDisposable
    {
        private readonly FCCServer _proxy;
        private readonly HttpListener _backend = new HttpListener();
        private readonly int _proxyPort = FreePort();
        private readonly int _backendPort = FreePort();

        public ForwardProxyTests()
        {
            _backend.Prefixes.Add($"http://127.0.0.1:{_backendPort}/");
            _backend.Start();
            new Thread(Serve) { IsBackground = true }.Start();

            var proxyServer = new HttpProxyServer(new TestHttpLogger())
            {
                AllowedDestinations = new HashSet<string> { $"127.0.0.1:{_backendPort}" }
            };
            var hostCfg = new HostConfig { JsonListenAddress = IPAddress.Loopback, FCCListenPort = _proxyPort, AllowedOrigins = new string[0] };
            _proxy = new FCCServer(hostCfg, new TestHttpLogger(), proxyServer, "HTTP Proxy");
            _proxy.Start();
        }

        public void Dispose()
        {
            _proxy.Stop();
            _backend.Close();
        }

        private void Serve()
        {
            try
            {
                for (; ; )
                {
                    var ctx = _backend.GetContext();
                    byte[] body = Encoding.ASCII.GetBytes("binrange for " + ctx.Request.Url.PathAndQuery);
                    // A file sent in chunks carries no Content-Length.
                    if (ctx.Request.Url.AbsolutePath.EndsWith(".txt"))
                        ctx.Response.SendChunked = true;
                    else
                        ctx.Response.ContentLength64 = body.Length;
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            }
            catch (Exception)
            {
                // listener closed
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

        private HttpWebResponse Get(string url, IWebProxy proxy = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Proxy = proxy ?? new WebProxy($"http://127.0.0.1:{_proxyPort}/");
            request.Timeout = 10000;
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                return (HttpWebResponse)ex.Response;
            }
        }

        [Fact]
        public void AGetToAPermittedHostIsRelayed()
        {
            using (var response = Get($"http://127.0.0.1:{_backendPort}/hfex.dat?v=2"))
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("binrange for /hfex.dat?v=2", reader.ReadToEnd());
            }
        }

        [Fact]
        public void AReplyWithoutContentLengthIsRelayed()
        {
            using (var response = Get($"http://127.0.0.1:{_backendPort}/BinRanges.txt", new LoopbackProxy(_proxyPort)))
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("binrange for /BinRanges.txt", reader.ReadToEnd());
            }
        }

        [Fact]
        public void AHostOutsideTheWhitelistIsRefused()
        {
            using (var response = Get("http://not-listed.example.test/"))
            {
                Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            }
        }

        /// <summary>
        /// Sends loopback destinations through the proxy too; WebProxy lets them bypass it.
        /// </summary>
        private class LoopbackProxy : IWebProxy
        {
            private readonly Uri _proxy;
            public LoopbackProxy(int port) { _proxy = new Uri($"http://127.0.0.1:{port}/"); }
            public ICredentials Credentials { get; set; }
            public Uri GetProxy(Uri destination) => _proxy;
            public bool IsBypassed(Uri host) => false;
        }

        private class TestHttpLogger : HttpLogger
        {
            public override HttpLogEntry CreateLogEntry(SimpleHttpContext ctx) => new Entry();
            public override void EndMessage(HttpLogEntry entry) { }
            public override void LogMessage(MsrLogLevel logLevel, string message) { }
            public override void LogMessage(MsrLogLevel logLevel, string format, params object[] args) { }

            private class Entry : HttpLogEntry
            {
                public override void LogMessage(MsrLogLevel logLevel, string message) { }
                public override void LogMessage(MsrLogLevel logLevel, string format, params object[] args) { }
                public override void LogException(Exception ex) { }
            }
        }
    }
}
