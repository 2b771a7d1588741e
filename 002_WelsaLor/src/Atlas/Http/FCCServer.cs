using Atlas.Util;
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using MsrLib.Logging;
#if NETCOREAPP3_1
using System.Security.Principal;
#else
using System.Runtime.Remoting.Messaging;
#endif

namespace Atlas.Http
{
    public class FCCServer
    {
        protected readonly IPAddress _listenAddress;
        protected readonly int _listenPort;
        protected readonly IMsrLogger _logger;
        protected string[] _allowOrigin;
        protected bool _logAllRequests;
        private string _displayName;
        
        private HttpServer httpServer;

        private IHttpEndpoint httpHandler;

        public FCCServer(HostConfig config, IMsrLogger logger, IHttpEndpoint handler, string displayName)
        {
            _listenAddress = config.JsonListenAddress;
            _listenPort = config.FCCListenPort;


            _logger = logger;
            _allowOrigin = config.AllowedOrigins;
            _logAllRequests = config.LogAllRequests;
            httpHandler = handler;
            _displayName = displayName;
        }

        private bool IsOriginAllowed(string origin)
        {
            if (origin == null)
                return false;
            
            for (int i = 0; i < _allowOrigin.Length; ++i) {
                if (origin.Equals(_allowOrigin[i], StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        private void HandlePrimaryEndpoint(SimpleHttpContext ctx)
        {
            var req = ctx.Request;
            var rsp = ctx.Response;

            string origin = req.Headers["Origin"];
            bool originOk = IsOriginAllowed(origin);
            ctx.IsOriginValid = originOk;
            
            rsp.Headers["Connection"] = "Keep-Alive";

            ExecuteEndpointHandler(ctx);
        }


        protected virtual string ServiceDescription
        {
            get
            {
                return _displayName;
            }
        }


        public virtual void Start()
        {
            httpServer = CreateHttpServer(_listenAddress, _listenPort, _logger);
            httpServer.Request += new HttpRequestCallback(httpServer_Request);
            httpServer.Start();
            _logger.LogMessage(MsrLogLevel.Information, ServiceDescription + " listening on {0}:{1}", httpServer.LocalAddress, httpServer.LocalPort);
        }

        public virtual void Stop()
        {
            if (httpServer != null) {
                httpServer.Request -= httpServer_Request;
                httpServer.Stop();
                httpServer.Dispose();
            }
        }

        protected virtual HttpServer CreateHttpServer(IPAddress address, int port, IMsrLogger logger)
        {
            return new HttpServer(_listenAddress, _listenPort, logger);
        }

        private void httpServer_Request(SimpleHttpContext ctx)
        {
            var req = ctx.Request;
            var rsp = ctx.Response;

            var reqlog = new HttpRequestLogger(_logger, ctx);
            ctx.RequestLogger = reqlog;

            try {
                if (_logAllRequests)
                    reqlog.LogRequest();

                HandlePrimaryEndpoint(ctx);
            }
            catch (Exception ex) {
                _logger.LogMessage(MsrLogLevel.Error, "Unhandled exception servicing HTTP request: {0}", ex);
                try {
                    if (!rsp.HeadersSent) {
                        rsp.WriteHeaders("500", "Internal Server Error", null);
                        rsp.End();
                    }
                } catch {
                }
            }
            finally {
                if (_logAllRequests || ctx.IsOriginValid) {
                    reqlog.LogResponse();
                }
            }
        }

        public void Dispose()
        {
            try {
                if (httpServer != null) {
                    _logger.LogMessage(MsrLogLevel.Information, "JSON service shutting down");
                    httpServer.Stop();
                }
            } catch {
            }
        }

        private void ExecuteEndpointHandler(SimpleHttpContext ctx)
        {
            httpHandler.ProcessRequest(ctx);
        }
    }

    public class FCCSslServer : FCCServer
    {
        protected readonly int _sslPort;
        protected readonly string _sslCert;
        protected readonly SslProtocols _sslProtocol;

        public FCCSslServer(HostConfig config, IMsrLogger logger, IHttpEndpoint applications, string displayName)
            : base(config, logger, applications, displayName)
        {
            _sslPort = config.FCCSslPort;
            _sslCert = config.FCCSslCertificate;
            _sslCert = _sslCert.Replace(" ", "").ToUpperInvariant();
            _sslProtocol = config.SecurityProtocol;
        }

        protected override HttpServer CreateHttpServer(IPAddress address, int port, IMsrLogger logger)
        {
            // X509Store is IDisposable, but the cert object needs to be kept around for the server!
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.OpenExistingOnly);
            var certs = store.Certificates.Find(X509FindType.FindByThumbprint, _sslCert, false);
            if (certs.Count == 0)
                throw new Exception("Cannot find certificate with thumbprint '" + _sslCert + "'!");

            var cert = certs[0];
            return new HttpsServer(address, _sslPort, cert, _sslProtocol, logger);
        }
    }
}
