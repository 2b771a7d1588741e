using System;
using System.Collections.Generic;
using System.Diagnostics;
using PerformanceCounterTools;

namespace OperaServiceLibrary
{
    /// <summary>
    /// Provides the request-based performance counter values for the Figaro app.
    /// </summary>
    public sealed class FigaroRequestPerfCounters
    {
        /// <summary>
        /// The category name is the key that registration and opening use, so changing it creates a
        /// separate category.
        /// </summary>
        public const string CategoryName = "Pellaren Atlas Router (Figaro) Requests";
        public const string CategoryHelp = "Contains performance counters directly tied to incoming requests";
        public const PerformanceCounterCategoryType CategoryType = PerformanceCounterCategoryType.MultiInstance;

        /// <summary>
        /// Use this instance to record server-wide per-request performance counters
        /// </summary>
        public const string TotalInstance = "_Total";

        /// <summary>
        /// Use this instance to record per-request performance counters for
        /// unknown device IDs
        /// </summary>
        public const string UnknownInstance = "_Unknown";

        /// <summary>
        /// Instance codes are matched case-insensitively, so "ABC" and "abc" share one set of
        /// counters.
        /// </summary>
        private static readonly Dictionary<string, FigaroRequestPerfCounters> _instanceMap =
            new Dictionary<string, FigaroRequestPerfCounters>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Gets the performance counter helpers for the <see cref="TotalInstance"/> instance.
        /// </summary>
        /// <remarks>
        /// See the <see cref="TotalInstance"/> for a description of how to use the various counters.
        /// </remarks>
        public static FigaroRequestPerfCounters GetTotalCounters()
        {
            // The lazy field is not locked, but GetCounters is, so a race at worst repeats a
            // dictionary lookup and returns the same object.
            if (_totalCounters == null)
            {
                _totalCounters = GetCounters(TotalInstance);
            }
            return _totalCounters;
        }

        private static FigaroRequestPerfCounters _totalCounters;

        /// <summary>
        /// Gets the performance counter helpers for the <see cref="UnknownInstance"/> instance.
        /// </summary>
        /// <remarks>
        /// See the <see cref="UnknownInstance"/> for a description of how to use the various counters.
        /// </remarks>
        public static FigaroRequestPerfCounters GetUnknownCounters()
        {
            if (_unknownCounters == null)
            {
                _unknownCounters = GetCounters(UnknownInstance);
            }
            return _unknownCounters;
        }

        private static FigaroRequestPerfCounters _unknownCounters;

        /// <summary>
        /// Gets the counter instance for the specific instance code
        /// </summary>
        /// <param name="instance">Instance code</param>
        /// <returns>Performance counters for the given instance code</returns>
        public static FigaroRequestPerfCounters GetCounters(string instance)
        {
            FigaroRequestPerfCounters counters;
            // The lock guards the map across concurrent requests, and opening counters happens
            // inside it, so each instance is opened only once.
            lock (_instanceMap)
            {
                if (!_instanceMap.TryGetValue(instance, out counters))
                {
                    // The false argument is passed to PerfCounterUtil as is; its meaning lies in
                    // that library.
                    _instanceMap[instance] = counters =
                        PerfCounterUtil.OpenPerformanceCounters<FigaroRequestPerfCounters>(
                            CategoryName, instance, false);
                }
            }
            return counters;
        }

        /// <summary>
        /// Tracks the total number of incoming requests received from POS system
        /// </summary>
        [PerfCounter("Total Request Count", "Total number of requests received from POS system",
            PerformanceCounterType.NumberOfItems32)]
        public BasicCounterPerformanceCounter RequestCount { get; private set; }

        /// <summary>
        /// Tracks the rate at which incoming requests are received from POS system
        /// </summary>
        [PerfCounter("Total Requests/sec", "Rate at which requests are received from POS system",
            PerformanceCounterType.RateOfCountsPerSecond32)]
        public BasicCounterPerformanceCounter RequestCount2 { get; private set; }

        /// <summary>
        /// Tracks the number of incoming requests that are currently being processed
        /// </summary>
        [PerfCounter("Requests in progress", "Number of incoming requests that are currently being processed",
            PerformanceCounterType.NumberOfItems32)]
        public BasicCounterPerformanceCounter RequestsInProgress { get; private set; }

        /// <summary>
        /// Tracks the total number of directly-handled requests received from the POS system
        /// </summary>
        [PerfCounter("Direct Request Count", "Number of requests handled directly",
            PerformanceCounterType.NumberOfItems64)]
        public BasicCounterPerformanceCounter DirectRequestCount { get; private set; }

        /// <summary>
        /// Tracks the rate at which directly-handled requests are received from POS system
        /// </summary>
        [PerfCounter("Direct Request/sec", "Rate at which requests are received from POS system",
            PerformanceCounterType.RateOfCountsPerSecond32)]
        public BasicCounterPerformanceCounter DirectRequestCount2 { get; private set; }

        /// <summary>
        /// Tracks the average length of time to handle an incoming directly-handled request
        /// </summary>
        [PerfCounter("Direct Request Time", "Average time to process directly-handled requests",
            PerformanceCounterType.AverageTimer32)]
        public AverageTimerPerformanceCounter DirectRequestTime { get; private set; }


        /// <summary>
        /// Tracks the rate at which incoming requests are satisfied directly
        /// </summary>
        [PerfCounter("Direct Request %", "Percentage of incoming requests that were handled directly",
            PerformanceCounterType.SampleFraction)]
        public BasicRatioPerformanceCounter DirectRequestRatio { get; private set; }

        /// <summary>
        /// Tracks the total number of POI requests received from POS system
        /// </summary>
        [PerfCounter("POI Request Count", "Number of requests requiring use of a POI",
            PerformanceCounterType.NumberOfItems64)]
        public BasicCounterPerformanceCounter PoiRequestCount { get; private set; }

        /// <summary>
        /// Tracks the average length of time to handle an incoming POI-based request
        /// </summary>
        [PerfCounter("POI Request Time", "Average time to process POI-based requests",
            PerformanceCounterType.AverageTimer32)]
        public AverageTimerPerformanceCounter PoiRequestTime { get; private set; }

        /// <summary>
        /// Tracks the rate at which POI-based requests are received from POS system
        /// </summary>
        [PerfCounter("POI Request/sec", "Rate at which POI-based are received from POS system",
            PerformanceCounterType.RateOfCountsPerSecond32)]
        public BasicCounterPerformanceCounter PoiRequestCount2 { get; private set; }

        /// <summary>
        /// Tracks the rate at which incoming requests are unsatisfied directly
        /// </summary>
        [PerfCounter("POI Request %", "Percentage of incoming requests that require a POI",
            PerformanceCounterType.SampleFraction)]
        public BasicRatioPerformanceCounter PoiRequestRatio { get; private set; }

        /// <summary>
        /// Tracks the total number of POI requests that were satisfied
        /// </summary>
        [PerfCounter("POI Success Request Count", "Total number of POI requests successfully routed to a POI service",
            PerformanceCounterType.NumberOfItems64)]
        public BasicCounterPerformanceCounter PoiSuccessCount { get; private set; }

        /// <summary>
        /// Tracks the ratio of POI requests that were satisfied
        /// </summary>
        [PerfCounter("POI Success Request %", "Percentage of POI requests successfully routed to a POI service",
            PerformanceCounterType.SampleFraction)]
        public BasicRatioPerformanceCounter PoiSuccessRatio { get; private set; }

        /// <summary>
        /// Tracks the average time for POI requests that were satisfied
        /// </summary>
        [PerfCounter("POI Success Request Time", "Average time for POI requests routed POI service",
            PerformanceCounterType.AverageTimer32)]
        public AverageTimerPerformanceCounter PoiSuccessTime { get; private set; }


        /// <summary>
        /// Tracks the total number of POI requests that couldn't be routed to a POI
        /// </summary>
        [PerfCounter("POI No Route Request Count", "Total number of POI requests that could not be routed to a POI service",
            PerformanceCounterType.NumberOfItems64)]
        public BasicCounterPerformanceCounter PoiNoRouteCount { get; private set; }

        /// <summary>
        /// Tracks the number of requests per second that were unroutable
        /// </summary>
        [PerfCounter("POI No Route Request/sec", "Rate at which unroutable POI requests are received from POS", PerformanceCounterType.RateOfCountsPerSecond32)]
        public BasicCounterPerformanceCounter PoiNoRouteCount2 { get; private set; }

        /// <summary>
        /// Tracks the ratio of POI requests that couldn't be routed to a POI
        /// </summary>
        [PerfCounter("POI No Route Request %", "Percentage of POI requests that could not be routed to a POI service",
            PerformanceCounterType.SampleFraction)]
        public BasicRatioPerformanceCounter PoiNoRouteRatio { get; private set; }


        /// <summary>
        /// Tracks the total number of POI requests that timed out
        /// </summary>
        [PerfCounter("POI Timeout Request Count", "Total number of POI requests that timed out",
            PerformanceCounterType.NumberOfItems64)]
        public BasicCounterPerformanceCounter PoiTimeoutCount { get; private set; }

        /// <summary>
        /// Tracks the number of requests per second that timed out
        /// </summary>
        [PerfCounter("POI Timeout Request/sec", "Rate at which timing-out POI requests are occurring",
            PerformanceCounterType.RateOfCountsPerSecond32)]
        public BasicCounterPerformanceCounter PoiTimeoutCount2 { get; private set; }

        /// <summary>
        /// Tracks the ratio of POI requests that timed out waiting for communication with the POI
        /// </summary>
        [PerfCounter("POI Timeout Request %", "Percentage of POI requests that timed out",
            PerformanceCounterType.SampleFraction)]
        public BasicRatioPerformanceCounter PoiTimeoutRatio { get; private set; }

        /// <summary>
        /// Tracks the total number of POI requests that needed recovery
        /// </summary>
        [PerfCounter("POI Recovery Attempt Count", "Total number of POI requests where socket recovery was attempted",
            PerformanceCounterType.NumberOfItems64)]
        public BasicCounterPerformanceCounter PoiRecoveryAttemptCount { get; private set; }

        /// <summary>
        /// Tracks the number of requests per second that needed recovery
        /// </summary>
        [PerfCounter("POI Recovery Attempt/sec", "Rate at which of socket recovery attempts are being performed",
            PerformanceCounterType.RateOfCountsPerSecond32)]
        public BasicCounterPerformanceCounter PoiRecoveryAttemptCount2 { get; private set; }

        /// <summary>
        /// Tracks the total number of POI requests where recovery succeeded
        /// </summary>
        [PerfCounter("POI Recovery Success Count", "Total number of socket recovery attempts that were successful",
            PerformanceCounterType.NumberOfItems64)]
        public BasicCounterPerformanceCounter PoiRecoverySuccessCount { get; private set; }

        /// <summary>
        /// Tracks the ratio of POI requests where recovery succeeded
        /// </summary>
        [PerfCounter("POI Recovery Success %", "Percentage of socket recovery attempts that were successful",
            PerformanceCounterType.SampleFraction)]
        public BasicRatioPerformanceCounter PoiRecoverySuccessRatio { get; private set; }
    }
}
