using System.Linq;

namespace Atlas.Http
{
    /// <summary>
    /// A convenience structure that provides SimpleHttpRequest and SimpleHttpResponse in one.
    /// </summary>
    public class SimpleHttpContext
    {
        /// <summary>
        /// Notification of a connection closure, as armed from the pipelining subsystem.
        /// </summary>
        public System.Threading.CancellationToken ConnectionClosed;

        /// <summary>
        /// Original inbound request on this connection
        /// </summary>
        public SimpleHttpRequest Request;

        /// <summary>
        /// Response headers and connection object for this connection
        /// </summary>
        public SimpleHttpResponse Response;

        /// <summary>
        /// Optional helper class that wraps the above and produces a request log output
        /// when disposed.
        /// </summary>
        public HttpRequestLogger RequestLogger;

        /// <summary>
        /// Whether this request passed the origin checks
        /// </summary>
        public bool IsOriginValid;

        /// <summary>
        /// Optional generic object attached to this context
        /// </summary>
        public object ApplicationData;

        public SimpleHttpContext()
        {
        }

        public SimpleHttpContext(SimpleHttpRequest request, SimpleHttpResponse response)
        {
            this.Request = request;
            this.Response = response;
            // Links the response back to its context so later code can reach the context from a
            // response.
            response.__httpContext = this;
        }
    }

}
