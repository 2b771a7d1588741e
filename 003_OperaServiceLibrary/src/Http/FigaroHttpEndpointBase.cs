using System;
using Atlas.Http;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.Http
{
    /// <summary>
    /// An application of the HTTPS host (OPI, MI, TADA). Each request gets its own request context
    /// whose log entry (root LogEntryElement, type LogEntryType) collects what the application logs,
    /// and is emitted when the request is done. An exception the application lets through is logged
    /// and answered with 500 if no reply was sent yet.
    /// </summary>
    public abstract class FigaroHttpEndpointBase : IHttpEndpoint
    {
        /// <summary>
        /// Set by the ApplicationContainer that hosts the application.
        /// </summary>
        public Logger Logger { get; set; }

        public abstract string LogEntryElement { get; }
        public abstract string LogEntryType { get; }

        public void ProcessRequest(SimpleHttpContext httpctx)
        {
            var requestContext = new HttpRequestContext(null, LogEntryType)
            {
                Logger = Logger,
                entry = new LogEntry(LogEntryType, LogEntryElement)
            };
            requestContext.entry.LogMessage("Url", httpctx.Request.RawUrl);
            try
            {
                ProcessRequest(httpctx, requestContext);
            }
            catch (Exception ex)
            {
                requestContext.entry.LogMessage(ex);
                if (!httpctx.Response.HeadersSent)
                {
                    httpctx.Response.WriteHeaders("500", "Internal Server Error", null);
                    httpctx.Response.End();
                }
            }
            finally
            {
                requestContext.Emit(false);
            }
        }

        protected abstract void ProcessRequest(SimpleHttpContext httpctx, HttpRequestContext ctx);
    }
}
