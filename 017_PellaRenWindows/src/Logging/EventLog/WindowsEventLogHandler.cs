#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using PellaRen.Common.Logging.EventLog;

namespace PellaRen.Windows.Logging.EventLog
{
    /// <summary>
    /// Reads entries of a Windows event log written between two local times, optionally only
    /// those of the given sources.
    /// </summary>
    public class WindowsEventLogHandler : IEventLogHandler
    {
        public IEnumerable<EventLogWrapper> GetEventLogEntries(string logName, DateTime startDateLocal, DateTime endDateLocal, IReadOnlyList<string>? sourceNames)
        {
            using (var eventLog = new System.Diagnostics.EventLog(logName))
            {
                return eventLog.Entries
                    .Cast<System.Diagnostics.EventLogEntry>()
                    .Where(e => e.TimeGenerated >= startDateLocal && e.TimeGenerated <= endDateLocal)
                    .Where(e => sourceNames == null || sourceNames.Count == 0 || sourceNames.Contains(e.Source, StringComparer.OrdinalIgnoreCase))
                    .Select(e => new EventLogWrapper
                    {
                        Source = e.Source,
                        EntryType = e.EntryType.ToString(),
                        InstanceId = e.InstanceId,
                        TimeGenerated = e.TimeGenerated,
                        MachineName = e.MachineName,
                        Message = e.Message
                    })
                    .ToList();
            }
        }
    }
}
