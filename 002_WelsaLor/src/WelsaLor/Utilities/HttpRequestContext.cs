namespace WelsaLor.Utilities
{
    /// <summary>
    /// What a listener knows about one client connection while it serves it: the stream, the
    /// logger, and the log entry that collects what happens until it is emitted.
    /// </summary>
    public class HttpRequestContext
    {
        /// <summary>
        /// Largest request body a listener accepts.
        /// </summary>
        public const int MaxMessageSize = 1024 * 1024;

        public NetworkStreamEx Stream;
        public Logger Logger;
        public LogEntry entry;
        public string Title;

        /// <summary>
        /// Free for the request handler to keep its own state between RequestStarting and
        /// RequestEnding.
        /// </summary>
        public object ContextData;

        private readonly string _entryType;

        public HttpRequestContext()
            : this(null, null)
        {
        }

        /// <summary>
        /// A null entry type starts no log entry.
        /// </summary>
        public HttpRequestContext(string entryType, string title)
        {
            _entryType = entryType;
            if (entryType != null)
                entry = new LogEntry(entryType);
            Title = title;
        }

        /// <summary>
        /// Hands the log entry to the logger. With startNext a fresh entry of the same type
        /// follows, for the next message on the same connection.
        /// </summary>
        public void Emit(bool startNext)
        {
            if (entry == null)
                return;
            if (Logger != null)
                Logger.EndMessage(entry);
            entry = startNext ? new LogEntry(_entryType ?? Title) : null;
        }

        /// <summary>
        /// Records in the log entry that the reply to a request could not be written back.
        /// </summary>
        public void OnWriteError(object request, object reply)
        {
            if (entry != null)
                entry.LogMessage("WriteError", reply == null ? "No reply was made" : "The reply could not be written to the client", true);
        }
    }
}
