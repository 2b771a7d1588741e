using System;
using System.Diagnostics;

namespace OperaServiceLibrary
{
    /// <summary>
    /// This class provides a simple interface to properly set per-request performance counters
    /// </summary>
    /// <remarks>
    /// Create a new instance of this at the start of each incoming request. Then, use the member
    /// methods to access the relevant counter instance and update values as required, and finally
    /// call <see cref="RequestFinished"/> at the end of the request handling.
    /// </remarks>
    public class FigaroRequestPerfCounterHelper
    {
        /// <summary>
        /// Specifies the specific type of POI communication that occurred
        /// </summary>
        public enum PoiCommResultType
        {
            /// <summary>
            /// Unknown and DeviceBusy are counted only in the shared ratio bases, never in a result
            /// counter.
            /// </summary>
            Unknown,
            Success,
            NoRoute,
            Timeout,
            DeviceBusy
        }

        public enum RequestRoutingType
        {
            Unknown,
            Direct,
            PoiService,
        }

        /// <summary>
        /// _total and _unknown are shared process-wide objects, so every helper updates the same
        /// counters.
        /// </summary>
        private readonly FigaroRequestPerfCounters _total;
        private readonly FigaroRequestPerfCounters _unknown;

        private FigaroRequestPerfCounters _instance;
        private string _instanceCode;

        private bool _requestStarted;
        private long _requestStartTime;

        /// <summary>
        /// Gets the performance counter instance for the _Total instance; reports across all incoming requests.
        /// </summary>
        public FigaroRequestPerfCounters Total
        {
            get { return _total; }
        }

        /// <summary>
        /// Gets the performance counter instance for the _Unknown instance.
        /// </summary>
        public FigaroRequestPerfCounters Unknown
        {
            get { return _unknown; }
        }

        /// <summary>
        /// Gets the instance code associated with this counter request
        /// </summary>
        public string InstanceCode
        {
            get { return _instanceCode; }
        }

        /// <summary>
        /// Gets the performance counter instance for this request; reports only for incoming requests of
        /// the relevant store (accessed via <see cref="InstanceCode"/>)
        /// </summary>
        public FigaroRequestPerfCounters Instance
        {
            get { return _instance; }
        }

        public FigaroRequestPerfCounterHelper()
        {
            _total = FigaroRequestPerfCounters.GetTotalCounters();
            // Until SetInstanceCode is called, per-instance counts go to the _Unknown instance.
            _instance = _unknown = FigaroRequestPerfCounters.GetUnknownCounters();
        }

        /// <summary>
        /// Sets the instance code for this request. Must be called at least once before the end of the request.
        /// </summary>
        /// <param name="instanceCode">Instance code associated with request</param>
        public void SetInstanceCode(string instanceCode)
        {
            // Setting the same code again is allowed; only a different code throws.
            if (_instanceCode != null && _instanceCode != instanceCode)
            {
                throw new InvalidOperationException("Cannot change instance code for this request from '" + _instanceCode + "' to '" + instanceCode + "'");
            }
            _instanceCode = instanceCode;
            var oldCounters = _instance;
            _instance = FigaroRequestPerfCounters.GetCounters(instanceCode);
            // If the request already started, its counts move from the old instance to the new
            // one, so a request is never counted twice.
            if (_requestStarted)
            {
                oldCounters.RequestCount.Decrement();
                oldCounters.RequestCount2.Decrement();
                oldCounters.RequestsInProgress.Decrement();
                _instance.RequestCount.Increment();
                _instance.RequestCount2.Increment();
                _instance.RequestsInProgress.Increment();
            }
        }

        /// <summary>
        /// Must be called at the start of each new request.
        /// </summary>
        public void RequestStarted()
        {
            // Repeated calls are ignored, so totals rise only once per request.
            if (_requestStarted)
            {
                return;
            }
            _requestStarted = true;
            _total.RequestCount.Increment();
            _total.RequestCount2.Increment();
            _total.RequestsInProgress.Increment();
            _instance.RequestCount.Increment();
            _instance.RequestCount2.Increment();
            _instance.RequestsInProgress.Increment();
            _requestStartTime = System.Diagnostics.Stopwatch.GetTimestamp();
        }

        public RequestRoutingType RequestRoute { get; set; }

        /// <summary>
        /// Must be called at the end of each request.
        /// </summary>
        public void RequestFinished()
        {
            // If RequestStarted was never called, the start time is 0 and delta is the whole
            // timestamp. The in-progress counters are decremented even then.
            var delta = Stopwatch.GetTimestamp() - _requestStartTime;
            _total.RequestsInProgress.Decrement();
            _instance.RequestsInProgress.Decrement();
            // Both bases count every finished request. With 10 requests of which 4 are Direct,
            // Direct % shows 40 and POI % shows 0 if no request took the POI route.
            _total.DirectRequestRatio.BaseCounter.Increment();
            _total.PoiRequestRatio.BaseCounter.Increment();
            // Unknown routing still adds to the ratio bases above, lowering both percentages.
            switch (RequestRoute)
            {
                case RequestRoutingType.Direct:
                    _total.DirectRequestRatio.Counter.Increment();
                    _total.DirectRequestTime.OperationCompleted(delta);
                    _total.DirectRequestCount.Increment();
                    _total.DirectRequestCount2.Increment();
                    break;
                case RequestRoutingType.PoiService:
                    _total.PoiRequestRatio.Counter.Increment();
                    _total.PoiRequestTime.OperationCompleted(delta);
                    _total.PoiRequestCount.Increment();
                    _total.PoiRequestCount2.Increment();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Sets the result of a communication session with a POI-based service.
        /// </summary>
        /// <param name="result">Type of result from the communication session</param>
        /// <param name="recoveryAttempted">Whether a recovery was attempted during the session</param>
        public void SetPoiCommResult(Stopwatch timer, PoiCommResultType result, bool recoveryAttempted)
        {
            // The timer is stopped here, so the caller must not reuse it expecting it to still be
            // running.
            timer.Stop();
            if (recoveryAttempted)
            {
                _total.PoiRecoveryAttemptCount.Increment();
                _total.PoiRecoveryAttemptCount2.Increment();
                _total.PoiRecoverySuccessRatio.BaseCounter.Increment();
                _instance.PoiRecoveryAttemptCount.Increment();
                _instance.PoiRecoveryAttemptCount2.Increment();
                _instance.PoiRecoverySuccessRatio.BaseCounter.Increment();
            }
            // Each base counts every session, so the Success, NoRoute and Timeout percentages are
            // each out of all sessions.
            _total.PoiSuccessRatio.BaseCounter.Increment();
            _total.PoiNoRouteRatio.BaseCounter.Increment();
            _total.PoiTimeoutRatio.BaseCounter.Increment();
            _instance.PoiSuccessRatio.BaseCounter.Increment();
            _instance.PoiNoRouteRatio.BaseCounter.Increment();
            _instance.PoiTimeoutRatio.BaseCounter.Increment();

            switch (result)
            {
                case PoiCommResultType.Success:
                    _total.PoiSuccessCount.Increment();
                    _total.PoiSuccessTime.OperationCompleted(timer);
                    _total.PoiSuccessRatio.Counter.Increment();
                    _instance.PoiSuccessCount.Increment();
                    _instance.PoiSuccessTime.OperationCompleted(timer);
                    _instance.PoiSuccessRatio.Counter.Increment();
                    if (recoveryAttempted)
                    {
                        _total.PoiRecoverySuccessCount.Increment();
                        _total.PoiRecoverySuccessRatio.Counter.Increment();
                        _instance.PoiRecoverySuccessCount.Increment();
                        _instance.PoiRecoverySuccessRatio.Counter.Increment();
                    }
                    break;
                case PoiCommResultType.NoRoute:
                    _total.PoiNoRouteCount.Increment();
                    _total.PoiNoRouteRatio.Counter.Increment();
                    _instance.PoiNoRouteCount.Increment();
                    _instance.PoiNoRouteRatio.Counter.Increment();
                    break;
                case PoiCommResultType.Timeout:
                    _total.PoiTimeoutCount.Increment();
                    _total.PoiTimeoutRatio.Counter.Increment();
                    _instance.PoiTimeoutCount.Increment();
                    _instance.PoiTimeoutRatio.Counter.Increment();
                    break;
            }
        }
    }
}
