namespace WelsaLor.Utilities
{
    /// <summary>
    /// One output of the logger; the sinks of a logger are chained into one multicast delegate.
    /// </summary>
    public delegate void LogSink(QueuedLogEvent logEvent, LoggerEventListenerHelper eventListener);
}
