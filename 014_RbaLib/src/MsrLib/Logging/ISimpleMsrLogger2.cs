namespace MsrLib.Logging
{
    /// <summary>
    /// The caller's log sink for BufferedMsrLogger: takes single messages and batches.
    /// </summary>
    public interface ISimpleMsrLogger2
    {
        void LogMessage(MsrLogMessage message);

        void LogMessage(MsrLogMessage[] messages);
    }
}
