using System.Diagnostics;
using PerformanceCounterTools;

namespace OperaServiceLibrary
{
    /// <summary>
    /// Provides static performance counter values for the Figaro app.
    /// </summary>
    public sealed class FigaroServicePerfCounters
    {
        /// <summary>
        /// Single-instance category, so it is opened with an empty instance name.
        /// </summary>
        public const string CategoryName = "Freeway Commerce Connect Server (Figaro) Service";
        public const string CategoryHelp = "Contains service-level performance counters (those not directly tied to incoming requests)";
        public const PerformanceCounterCategoryType CategoryType = PerformanceCounterCategoryType.SingleInstance;

        /// <summary>
        /// Lazily created without a lock. Concurrent first calls could open it and reset it more
        /// than once.
        /// </summary>
        private static FigaroServicePerfCounters _global;

        public static FigaroServicePerfCounters GetCounters()
        {
            if (_global == null)
            {
                _global = PerfCounterUtil.OpenPerformanceCounters<FigaroServicePerfCounters>(CategoryName, string.Empty, false);
                // Queue length and exception count are reset when the category is first opened in
                // this process, so they reflect only this process's values.
                _global.ResetCounters();
            }
            return _global;
        }

        private void ResetCounters()
        {
            LogMessageQueueLength.Reset();
            LogMessageExceptions.Reset();
        }

        /// <summary>
        /// Tracks the total length of time to handle a log message transmission
        /// </summary>
        [PerfCounter("Log Message Average Total Time", "Average amount of time required to dispatch a log message (incl. queue time)",
            PerformanceCounterType.AverageTimer32)]
        public AverageTimerPerformanceCounter LogMessageTotalTime { get; private set; }

        /// <summary>
        /// Tracks the length of time a log message transmission spent in the queue
        /// </summary>
        [PerfCounter("Log Message Average Queue Time", "Average amount of time that log messages spend in the queue",
            PerformanceCounterType.AverageTimer32)]
        public AverageTimerPerformanceCounter LogMessageQueueTime { get; private set; } 
            
        /// <summary>
        /// Tracks the length of time to process each log message
        /// </summary>
        [PerfCounter("Log Message Average Processing Time", "Average amount of time required to process a log message (excl. queue time)",
            PerformanceCounterType.AverageTimer32)]
        public AverageTimerPerformanceCounter LogMessageProcessingTime { get; private set; }

        /// <summary>
        /// Tracks the length of time required to write a log message to the database
        /// </summary>
        [PerfCounter("Log Message Average Database Time", "Average amount of time required to write a log message to the database",
            PerformanceCounterType.AverageTimer32)]
        public AverageTimerPerformanceCounter LogMessageDatabaseTime { get; private set; }

        /// <summary>
        /// Tracks the length of time required to send a log message to the web service
        /// </summary>
        [PerfCounter("Log Message Average Web Service Time", "Average amount of time required to send a log message to the web service",
            PerformanceCounterType.AverageTimer32)]
        public AverageTimerPerformanceCounter LogMessageWebServiceTime { get; private set; }

        /// <summary>
        /// Tracks the total number of exceptions thrown while attempting to process log messages
        /// </summary>
        [PerfCounter("Log Message Exception Count", "Total number of exceptions received while attempting to process log messages",
            PerformanceCounterType.NumberOfItems64)]
        public BasicCounterPerformanceCounter LogMessageExceptions { get; private set; }

        /// <summary>
        /// Tracks the total number of queued log message transmissions
        /// </summary>
        [PerfCounter("Log Message Queue Length", "Total number of log messages queued for processing",
            PerformanceCounterType.NumberOfItems32)]
        public BasicCounterPerformanceCounter LogMessageQueueLength { get; private set; }


        /// <summary>
        /// Number of POI agents currently connected.
        /// </summary>
        [PerfCounter("Connected POI agents", "Total number of connected POI agent (Susanna) instances", PerformanceCounterType.NumberOfItems32)]
        public BasicCounterPerformanceCounter ConnectedSusannaInstances { get; private set; }
    }
}
