using System.Threading;

namespace PellaRen.Components.OfflineTracker
{
    /// <summary>
    /// Thread-safe event counter with a limit; the count is exceeded once it goes above the limit.
    /// </summary>
    public class AtomicCounter : IReadOnlyAtomicCounter
    {
        private readonly ISfcLogger _logger;
        private readonly string _name;
        private readonly int _limit;
        private long _value;

        public AtomicCounter(ISfcLogger logger, string name, int limit)
        {
            _logger = logger;
            _name = name;
            _limit = limit;
        }

        public long Increment()
        {
            var value = Interlocked.Increment(ref _value);
            if (value == (long)_limit + 1)
            {
                _logger?.LogMessage(LogLevel.Warning, "{0}: count {1} is above the limit of {2}.", _name, value, _limit);
            }
            return value;
        }

        /// <summary>
        /// Sets the count back to zero and returns the count it had.
        /// </summary>
        public long Reset()
        {
            var old = Interlocked.Exchange(ref _value, 0);
            if (old > _limit)
            {
                _logger?.LogMessage(LogLevel.Debug, "{0}: reset from {1}.", _name, old);
            }
            return old;
        }

        public bool LimitExceeded(bool exempt)
        {
            return !exempt && Interlocked.Read(ref _value) > _limit;
        }
    }
}
