/*
 * A logger that discards everything. WillLog returning false lets callers skip building messages.
 */
namespace MsrLib.Logging
{
    class NullMsrLogger : IMsrLogger
    {
        /// <summary>
        /// One shared instance is enough because the class holds no state.
        /// </summary>
        public static readonly IMsrLogger NullLogger = new NullMsrLogger();

        public bool WillLog(MsrLogLevel level) { return false; }
        public void LogMessage(MsrLogLevel level, string message) { }
        public void LogMessage(MsrLogLevel level, string format, params object[] args) { }
    }
}
