/*
 * Provides the TLS variant of the stream proxy server. It overrides CreateHttpServer to load a
 * certificate by thumbprint from the local machine's personal store and returns an HttpsServer
 * limited to the given SSL protocols. HttpSreamProxyMessage holds a response body, its content
 * length and header values.
 */
using Atlas.Http;
using MsrLib.Logging;
using System;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace OperaServiceLibrary.HttpStreamProxy
{
    internal class HttpSreamProxyMessage
    {
        public byte[] ResponseBody;
        public long ContentLength;
        public System.Collections.Specialized.NameValueCollection HeaderValues;
    }

    internal class HttpsStreamProxyServer : HttpStreamProxyServer
    {
        private readonly string _cert;
        private readonly SslProtocols _sslProtocols;

        public HttpsStreamProxyServer(HttpStreamProxyConnections connections, string cert, int listenPort, IPAddress listenAddress, SslProtocols sslProtocols, IMsrLogger logger, bool logAllRequests)
            : base(connections, listenAddress, listenPort, logger, logAllRequests)
        {
            // A missing thumbprint fails at construction instead of later, at Start.
            if (string.IsNullOrEmpty(cert)) throw new ArgumentNullException("cert");

            _cert = cert;
            _sslProtocols = sslProtocols;
        }

        protected override HttpServer CreateHttpServer(IPAddress listenAddress, int listenPort, IMsrLogger logger)
        {
            // OpenExistingOnly makes Open throw if the store does not exist instead of creating
            // it.
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.OpenExistingOnly);

            // Passing false includes certificates that fail validation; if several match, only the
            // first is used.
            var found = store.Certificates.Find(X509FindType.FindByThumbprint, _cert, false);
            if (found.Count == 0)
                throw new Exception("Cannot find certificate with thumbprint '" + _cert + "'!");

            X509Certificate2 certificate = found[0];
            return new HttpsServer(listenAddress, listenPort, certificate, _sslProtocols, logger);
        }
    }
}
