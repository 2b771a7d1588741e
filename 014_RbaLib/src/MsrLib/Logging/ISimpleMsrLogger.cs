namespace MsrLib.Logging
{
    /// <summary>
    /// The caller's log sink, wrapped by SimpleMsrLogger and RemoteMsrLogger, which do the level
    /// filtering and formatting.
    /// </summary>
    public interface ISimpleMsrLogger
    {
        void LogMessage(MsrLogLevel level, string message);
    }
}
