using MsrLib.Logging;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// The logger as the request processing code sees it: level messages, and whole log entries
    /// handed over once they are complete.
    /// </summary>
    public interface ILoggerInterface : IMsrLogger
    {
        void EndMessage(LogEntry message);

        void LogMessage(MsrLogLevel level, string message);

        void LogMessage(MsrLogLevel level, string format, params object[] args);
    }
}
