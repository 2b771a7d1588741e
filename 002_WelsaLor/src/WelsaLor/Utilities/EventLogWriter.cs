using System.Diagnostics;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// Writes entries to the Windows event log under one source, creating the source in the
    /// given log on first use.
    /// </summary>
    public class EventLogWriter
    {
        private readonly string _source;
        private readonly string _logName;

        public EventLogWriter(string source, string logName)
        {
            _source = source;
            _logName = logName;
        }

        public void WriteEvent(string message, EventLogEntryType type)
        {
            if (!EventLog.SourceExists(_source))
                EventLog.CreateEventSource(_source, _logName);
            EventLog.WriteEntry(_source, message, type);
        }
    }
}
