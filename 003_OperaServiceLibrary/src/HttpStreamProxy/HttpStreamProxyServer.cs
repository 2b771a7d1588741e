/*
 * Listens over HTTP and passes each request that names a workstation in its query string to a
 * shared HttpStreamProxyConnections object, together with a response timeout. Start is called
 * after construction: it builds the server through the overridable CreateHttpServer, subscribes
 * the request handler and starts listening. Each request is logged and checked against the
 * optional HttpAuthentication. A request without workstationId is rejected with 401.
 */
using Atlas.Http;
using MsrLib.Logging;
using System;
using System.Net;
namespace OperaServiceLibrary.HttpStreamProxy
{
    internal class HttpStreamProxyServer
    {
        private HttpServer _httpServer;

        public Http.IHttpAuthentication HttpAuthentication { get; set; }

        private readonly HttpStreamProxyConnections _connections;
        private readonly IPAddress _listenAddress;
        private readonly int _listenPort;
        private readonly bool _logAllRequsets;
        private readonly IMsrLogger _logger;

        public HttpStreamProxyServer(HttpStreamProxyConnections connections, IPAddress listenAddress, int listenPort, IMsrLogger logger, bool logAllRequsets)
        {
            _connections = connections;
            _listenAddress = listenAddress;
            _listenPort = listenPort;
            _logAllRequsets = logAllRequsets;
            _logger = logger;
        }
        public void Start()
        {
            _httpServer = CreateHttpServer(_listenAddress, _listenPort, _logger);
            _httpServer.Request += _httpServer_Request;
            _httpServer.Start();
        }

        /// <summary>
        /// Subclasses override this to supply a different listener, as the HTTPS variant does.
        /// </summary>
        protected virtual HttpServer CreateHttpServer(IPAddress listenAddress, int listenPort, IMsrLogger logger)
        {
            return new HttpServer(listenAddress, listenPort, logger);
        }

        private void _httpServer_Request(SimpleHttpContext ctx)
        {
            ctx.IsOriginValid = true;
            var logger = new HttpRequestLogger(_logger, ctx);
            ctx.RequestLogger = logger;
            logger.LogRequest();

            // Authentication is enforced only when HttpAuthentication is set; requests that fail
            // it get 403.
            if (HttpAuthentication != null && !HttpAuthentication.IsAuthenticated(ctx.Request.Headers))
            {
                ctx.Response.WriteHttpError("403", "Forbidden", null);
                return;
            }

            // Determine the workstation ID
            string wsid = null;
            // Only the part from '?' onward is parsed; "/poll?workstationId=A7&x=1" gives wsid
            // "A7".
            int iqs = ctx.Request.RawUrl.IndexOf('?');
            if (iqs >= 0)
            {
                var qs = System.Web.HttpUtility.ParseQueryString(ctx.Request.RawUrl.Substring(iqs));
                wsid = qs["workstationId"];
            }

            if (wsid == null)
            {
                ctx.Response.WriteHttpError("401", "Missing workstationId", "Error, missing workstationId");
                return;
            }

            // The timeout is in milliseconds, so 122000 is 122 seconds.
            const int getTimeout = 122000; // 20s is the max time that Verifone spec allows.  Set bigger than this time to account for jitter.
            _connections.SubmitHttpRequest(ctx, wsid, getTimeout);
        }
    }
}
