/*
 * Queries the Application event log through the given handler on a separate task and returns the
 * entries as indented camel-case JSON.
 */
#nullable enable

using PellaRen.Common.Logging.EventLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PellaRen.Common
{
    public static class EventLogHelper
    {
        public static string GetEventLogsAsJson(IEventLogHandler? handler, DateTime startDateLocal, DateTime endDateLocal, CancellationToken cancelToken, IReadOnlyList<string>? eventLogSourceNames)
        {
            var task = new Task<IEnumerable<EventLogWrapper>?>(() => handler?.GetEventLogEntries("Application", startDateLocal, endDateLocal, eventLogSourceNames));
            task.Start();
            // Cancelling the token stops only this wait, which raises OperationCanceledException;
            // the query task itself keeps running.
            task.Wait(cancelToken);

            var results = task.Result;

            var jsonSettings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };

            // A null handler leaves results null, and that serializes to the text null.
            var json = JsonConvert.SerializeObject(results, jsonSettings);

            return json;
        }
    }
}
