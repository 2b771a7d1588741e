using System;

namespace PellaRen.Common.Logging.EventLog
{
    /// <summary>
    /// One event-log entry in a form that serializes to JSON.
    /// </summary>
    public class EventLogWrapper
    {
        public string Source { get; set; }

        public string EntryType { get; set; }

        public long InstanceId { get; set; }

        public DateTime TimeGenerated { get; set; }

        public string MachineName { get; set; }

        public string Message { get; set; }
    }
}
