/*
 * Turns logger lifecycle callbacks into performance counter updates: queue length rises on queue
 * and falls on dequeue, each stopwatch-timed stage (queue wait, database, web service, processing,
 * total) feeds its own timing counter, and logging exceptions add to a count. GetInstance caches
 * one instance in a static field, which holds the counter set fetched at construction.
 */
using System;
using System.Diagnostics;
using WelsaLor.Utilities;

namespace OperaServiceLibrary {
    public class FigaroServicePerfCounterHelper : ILoggerEventListener {
        private static FigaroServicePerfCounterHelper _instance;

        private readonly FigaroServicePerfCounters _counters;

        public static FigaroServicePerfCounterHelper GetInstance() {
            if (_instance == null) {
                _instance = new FigaroServicePerfCounterHelper();
            }
            return _instance;
        }

        public void LogEventQueued() {
            _counters.LogMessageQueueLength.Increment();
        }

        public void LogEventDequeued(Stopwatch chrono) {
            // Pairs with the Increment in LogEventQueued, so the counter shows events queued but
            // not yet dequeued; e.g. three queued and one dequeued reads 2.
            _counters.LogMessageQueueLength.Decrement();
            _counters.LogMessageQueueTime.OperationCompleted(chrono);
        }

        public void EventWrittenToDatabase(Stopwatch chrono) {
            _counters.LogMessageDatabaseTime.OperationCompleted(chrono);
        }

        public void EventWrittenToFile(Stopwatch chrono) {
            // Do nothing
        }

        public void EventWrittenToWebService(Stopwatch chrono) {
            _counters.LogMessageWebServiceTime.OperationCompleted(chrono);
        }

        public void EventProcessingComplete(Stopwatch chrono) {
            _counters.LogMessageProcessingTime.OperationCompleted(chrono);
        }

        public void ExceptionDuringLogging(string context, Exception ex) {
            // Only the count is recorded; context and ex are not used.
            _counters.LogMessageExceptions.Increment();
        }

        public void LogEventFinished(Stopwatch chrono) {
            _counters.LogMessageTotalTime.OperationCompleted(chrono);
        }

        private FigaroServicePerfCounterHelper() {
            _counters = FigaroServicePerfCounters.GetCounters();
        }
    }
}
