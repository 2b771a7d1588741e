using System;
using System.Linq;
using MsrLib.Logging;
using System.Net.Sockets;
using HttpMachine;

#nullable enable 

namespace Atlas.Http
{
    /// <summary>
    /// Routes HTTP requests based on the URL in the request.  If no route is found,
    /// sends back a 404 (Not found) HTTP error response.
    /// </summary>
    /// <remarks>
    /// Routes map URLs to other objects which implement IHttpEndpoint.
    /// </remarks>
    public class HttpRequestRouter : IHttpEndpoint
    {
        /// <summary>
        /// The underlying routing table object used for HTTP requests.
        /// </summary>
        private Atlas.Collections.PathRouter<IHttpEndpoint> _routingTable = new Atlas.Collections.PathRouter<IHttpEndpoint>();

        /// <summary>
        /// Adds an IHttpEndpoint-implementing object to handle HTTP requests to a given path.
        /// </summary>
        public void AddEndpoint(string path, Atlas.Collections.PathMatchMode matchMode, IHttpEndpoint endpoint) =>
            _routingTable.AddRoute(path, matchMode, endpoint);

        /// <summary>
        /// Occurs when an attempted HTTP request fails to match any destination in the routing table.
        /// </summary>
        public event Action<SimpleHttpContext>? EndpointNotFound;

        /// <inheritdoc />
        public void ProcessRequest(SimpleHttpContext ctx)
        {
            // Both are captured once, so the fallback error and End below act on the same response
            // the handler wrote to.
            var request = ctx.Request;
            var response = ctx.Response;

            // Routing uses only the absolute path, so the query string never affects which
            // endpoint is chosen.
            if (!_routingTable.TryGetRoute(request.Url.AbsolutePath, out IHttpEndpoint? destination))
            {
                // No route found; let the caller know that we don't have a destination.
                try { EndpointNotFound?.Invoke(ctx); } catch { }
                // A listener may already have sent its own reply; writing a second status line
                // after headers have gone out is not possible.
                if (!response.HeadersSent)
                {
                    // This branch does not call End; the 404 path leaves closing the response to
                    // WriteHttpError or the caller.
                    response.WriteHttpError("404", "Not found", "Not found: " + request.RawUrl);
                }
            }
            else
            {
                // Found the destination route.
                try
                {
                    // An exception from the handler still passes up to the caller, but only after
                    // the finally block has ensured a reply was sent.
                    destination.ProcessRequest(ctx);
                }
                finally
                {
                    // If the handler threw or returned without writing anything, the client still
                    // receives a 500 rather than an empty connection.
                    if (!response.HeadersSent)
                    {
                        response.WriteHttpError("500", "Internal server error", "Request handler execution error");
                    }
                    // Always runs once a route matched, so handlers must not rely on writing to
                    // the response after ProcessRequest returns.
                    response.End();
                }
            }
        }
    }

    /// <summary>
    /// Logs HTTP requests and their corresponding HTTP responses.
    /// </summary>
    /// <remarks>
    /// The same request may be submitted more than once to the destination logger,
    /// but will only be logged once.
    /// </remarks>
    public class HttpRequestLogger
    {
        /// <summary>
        /// The underlying logger to which this object's log data is submitted.
        /// </summary>
        IMsrLogger _logger;

        /// <summary>
        /// Simple HTTP context this object is managing a log of.
        /// </summary>
        SimpleHttpContext _ctx;

        /// <summary>
        /// True if this object has already logged its request data.
        /// </summary>
        public bool IsRequestLogged;

        /// <summary>
        /// True iff this object has already logged its response (and its request).
        /// </summary>
        public bool IsResponseLogged;

        /// <summary>
        /// Get the log message corresponding to the inbound (customer) request.
        /// </summary>
        string? _requestLogLine = null;

        /// <summary>
        /// Get the log message corresponding to the outbound (customer) response.
        /// </summary>
        string? _responseLogLine = null;

        /// <summary>
        /// One instance per exchange; the two lines it builds are cached, so later changes to the
        /// context are not reflected.
        /// </summary>
        public HttpRequestLogger(IMsrLogger logger, SimpleHttpContext ctx)
        {
            _logger = logger;
            _ctx = ctx;
        }

        /// <summary>
        /// Built once and cached; LogResponse reuses it, so both log entries show identical request
        /// text.
        /// </summary>
        string GetRequestLogLine()
        {
            if (_requestLogLine != null)
            {
                return _requestLogLine;
            }

            var request = _ctx.Request;
            var requestLogLine = new System.Text.StringBuilder("Q: ");
            requestLogLine.Append(request.HttpMethod).Append(' ');
            requestLogLine.Append(request.RawUrl).Append(' ');
            // Header values are written in full with no masking; only the body goes through the
            // sanitizer.
            foreach (var header in request.Headers)
            {
                requestLogLine.Append(header).Append("=\"").Append(request.Headers[header as string]).Append("\" ");
            }

            var encoding = request.GetEncodingForRequestBody();
            // With no known text encoding the body is logged as base64; the sanitizer then gets
            // base64 rather than XML and, for "/poi/beginPayment", fails to parse it.
            if (encoding == null)
            {
                requestLogLine.Append("base64:").Append(DPOILogFilterAndSanitizer.SantizedUnknownXML(request.Url.LocalPath, Convert.ToBase64String(request.Body)));
            }
            else
            {
                requestLogLine.Append(DPOILogFilterAndSanitizer.SantizedUnknownXML(request.Url.LocalPath, encoding.GetString(request.Body)));
            }

            return _requestLogLine = requestLogLine.ToString();
        }

        /// <summary>
        /// Format is the status code, a space, then the sanitized body, e.g. "200 &lt;xml…&gt;".
        /// </summary>
        string GetResponseLogLine()
        {
            if (_responseLogLine != null)
            {
                return _responseLogLine;
            }
            
            var request = _ctx.Request;
            var response = _ctx.Response;
            var responseLogLine = new System.Text.StringBuilder(32);
            responseLogLine.Append(response.StatusCode).Append(' ');
            // Both bodies are decoded as UTF-8 here no matter what encoding the request declared.
            responseLogLine.Append(DPOILogFilterAndSanitizer.SantizedUnknownResponseXML(_ctx.Request.Url.LocalPath, System.Text.Encoding.UTF8.GetString(response.ResponseBody), System.Text.Encoding.UTF8.GetString(request.Body)));
            return _responseLogLine = responseLogLine.ToString();
        }

        /// <summary>
        /// Repeated calls write only once; the flag is set after the write, so if LogMessage
        /// throws, a later call tries again.
        /// </summary>
        public void LogRequest()
        {
            if (IsRequestLogged)
            {
                return;
            }

            _logger.LogMessage(MsrLogLevel.Debug, GetRequestLogLine());
            IsRequestLogged = true;
        }

        public void LogResponse()
        {
            if (IsResponseLogged)
            {
                return;
            }

            var response = _ctx.Response;
            // The response entry repeats the full request line and changes its leading "Q" to "A",
            // so each response can be read without its request, e.g. "A: POST /poi/waitEvent …200
            // …".
            var responseLogLine = new System.Text.StringBuilder(GetRequestLogLine());
            responseLogLine[0] = 'A';
            // The request body and the response status are joined with no separator between them.
            responseLogLine.Append(GetResponseLogLine());
            _logger.LogMessage(MsrLogLevel.Debug, responseLogLine.ToString());
            // LogResponse does not set IsRequestLogged, so LogRequest can still write the request
            // on its own afterwards.
            IsResponseLogged = true;
        }
    }
}
