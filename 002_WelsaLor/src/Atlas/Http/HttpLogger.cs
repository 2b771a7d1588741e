using System;
using MsrLib.Logging;

namespace Atlas.Http
{
    /// <summary>
    /// Logs HTTP transactions
    /// </summary>
    /// <remarks>
    /// This is the threading model this class intends to abstract:
    /// The HTTP server may process more than one connection at a time (multiple requests only on one connection,
    /// or even multiple requests at the same time).  Therefore, it is expected that, for any given running server,
    /// there could be many pending requests (including messages, messages to the log, and requests for endpoint URIs)-
    /// each with its own logger state (it may set its own port number, prefix, suffix, in addition to the messages it writes).
    /// The server should therefore call CreateLogEntry after reading the request headers, and <seealso cref="EndMessage"/> after the exchange
    /// is completed.  The server may simultaneously service many requests, with multiple concurrent calls to CreateLogEntry.  The
    /// implementor can be expected to do its own locking.
    /// <para/>
    /// CreateLogEntry may be called many times, so calls are expected to be brief and efficient.  Likewise, 
    /// HttpLogEntry.LogMessage features for message logging may be called many times per request, so any implementor is
    /// expected to either buffer many messages in an HttpLogEntry (and even limit the length of the buffer to constrain
    /// memory allocation), or write at most a small number of log lines per call to EndMessage (the implementor can use
    /// buffering to log uniform-length lines per connection and therefore avoid imposing artificial limits)
    /// <para/>
    /// EndMessage will be called at most once per LogEntry (so an implementor should still expect to get a single log file
    /// line per connection, without delaying further connections)
    /// </remarks>
    public abstract class HttpLogger : IMsrLogger
    {
        /// <summary>
        /// Default accepts all levels; override to let the server skip formatting messages that
        /// this logger would discard.
        /// </summary>
        public virtual Boolean WillLog(MsrLogLevel level)
        {
            // Always true unless overridden, so filtering by level is left entirely to the
            // subclass.
            return true;
        }

        /// <summary>
        /// Called by the server code to create a log object
        /// </summary>
        /// <remarks>
        /// This object will be passed back to the server when <see cref="EndMessage"/> is
        /// called.  The server may elect to call <seealso cref="HttpLogEntry.LogMessage"/> on this
        /// object directly, which would normally cause the message to be written to a data structure,
        /// unless a nested log file was selected (in which case it could be written immediately to that file).
        /// </remarks>
        /// <returns>An initialized HttpLogEntry object.</returns>
        public abstract HttpLogEntry CreateLogEntry(SimpleHttpContext ctx);

        /// <summary>
        /// Called by the server to indicate a message was completed or aborted
        /// </summary>
        /// <remarks>
        /// This may panic if it's passed a log entry that was not created on 'this'
        /// object.  It is expected the implementor will dispose of the object in this call,
        /// or may queue up the log line data to be written if a limited amount of other log data
        /// is to be written first.
        /// </remarks>
        /// <param name="entry">The entry object created by a prior call to <see cref="CreateLogEntry"/> on this logger</param>
        public abstract void EndMessage(HttpLogEntry entry);

        /// <summary>
        /// Called by the server code to cause a message to be written to the HttpLogger object,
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
    }

}
