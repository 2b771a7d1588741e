using System;
using MsrLib.Logging;

namespace Atlas.Http
{
    /// <summary>
    /// Contains data about a server transaction (which consists of a request and a response)
    /// </summary>
    /// <remarks>
    /// This is an abstract data-model designed for HTTP servers. It is intended to be used in
    /// conjuntion with the HttpLogger abstract base class (see that class and threading notes).
    /// </remarks>
    public abstract class HttpLogEntry : IMsrLogger
    {
        /// <summary>
        /// This identifies the time when the request processing began.
        /// </summary>
        public DateTime RequestStartUtc = DateTime.UtcNow;

        /// <summary>
        /// Local time corresponding to <see cref="RequestStartUtc"/>
        /// </summary>
        public DateTime RequestStartLocal => RequestStartUtc.ToLocalTime();

        /// <summary>
        /// Optional URI specifying the proxy (next-hop) that the server will use
        /// </summary>
        /// <remarks>
        /// Null may indicate a direct connection, or that there is no outgoing connection
        /// </remarks>
        public Uri NextHopProxy = null;

        /// <summary>
        /// Optional exception object, used if the connection failed or aborted
        /// </summary>
        public Exception Exception;

        /// <summary>
        /// Indicates the success or failure of the customer's request
        /// </summary>
        /// <remarks>
        /// When using HTTP, this field will contain the HTTP response code that was returned
        /// if a meaningful value is available.
        /// </remarks>
        public string StatusCode;

        /// <summary>
        /// Number of bytes returned to customer
        /// </summary>
        public string ResponseSize;

        /// <summary>
        /// Time request/response exchange was ended (completed or closed)
        /// </summary>
        public DateTime RequestCompleteUtc;

        /// <summary>
        /// Local Time object corresponding to <see cref="RequestCompleteUtc"/>
        /// </summary>
        public DateTime RequestCompleteLocal => RequestCompleteUtc.ToLocalTime();

        /// <summary>
        /// Called by the server code to cause a message to be written to the HttpLogEntry object,
        /// which may log it later, or not, or ignore it.
        /// </summary>
        /// <param name="logLevel">Not-null.  Indicates severity, to be decided by the HttpLogger; ignore appropriate
        /// severity levels to avoid log spew</param>
        /// <param name="message">Message to be logged</param>
        public abstract void LogMessage(MsrLogLevel logLevel, string message);

        /// <summary>
        /// Called by the server code to cause a message to be written to the HttpLogEntry object,
        /// which may log it later, or not, or ignore it.
        /// </summary>
        /// <param name="logLevel">Not-null.  Indicates severity, to be decided by the HttpLogger; ignore appropriate
        /// severity levels to avoid log spew</param>
        /// <param name="format">Format string; format is implementation-defined</param>
        /// <param name="args">Arguments for format string</param>
        public abstract void LogMessage(MsrLogLevel logLevel, string format, params object[] args);

        /// <summary>
        /// Called by the server code to indicate that an exception occurred
        /// </summary>
        /// <param name="ex">Nullable exception to be processed.Generally should provide the same information that
        /// would have been passed to HttpLogger.EndMessage in case of error.</param>
        public abstract void LogException(Exception ex);

        /// <summary>
        /// Default lets every level through; subclasses override this to drop levels they would
        /// ignore anyway, so callers can skip building costly messages.
        /// </summary>
        public virtual Boolean WillLog(MsrLogLevel level)
        {
            // Returning true here means a subclass that does not override still receives every
            // LogMessage call and must filter there itself.
            return true;
        }
    }

}
