#nullable enable

using System;
using System.Collections.Generic;

namespace PellaRen.Common.Logging.EventLog
{
    /// <summary>
    /// Reads event-log entries written between two local times, optionally only from the named
    /// sources.
    /// </summary>
    public interface IEventLogHandler
    {
        IEnumerable<EventLogWrapper> GetEventLogEntries(string logName, DateTime startDateLocal, DateTime endDateLocal, IReadOnlyList<string>? sourceNames);
    }
}
