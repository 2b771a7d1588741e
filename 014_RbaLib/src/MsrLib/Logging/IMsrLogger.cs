namespace MsrLib.Logging
{
    /// <summary>
    /// The logger MsrLib writes its diagnostics to. Lower levels are more severe; an implementation
    /// logs a message when WillLog(level) is true.
    /// </summary>
    public interface IMsrLogger
    {
        bool WillLog(MsrLogLevel level);

        void LogMessage(MsrLogLevel level, string message);

        void LogMessage(MsrLogLevel level, string format, params object[] args);
    }
}
