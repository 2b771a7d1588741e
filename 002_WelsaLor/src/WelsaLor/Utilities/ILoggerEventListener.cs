using System;
using System.Diagnostics;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// Told about each log event as the logger queues, processes and writes it, with the time
    /// each step took.
    /// </summary>
    public interface ILoggerEventListener
    {
        void EventProcessingComplete(Stopwatch chrono);

        void EventWrittenToDatabase(Stopwatch chrono);

        void EventWrittenToFile(Stopwatch chrono);

        void EventWrittenToWebService(Stopwatch chrono);

        void ExceptionDuringLogging(string context, Exception ex);

        void LogEventDequeued(Stopwatch chrono);

        void LogEventFinished(Stopwatch chrono);

        void LogEventQueued();
    }
}
