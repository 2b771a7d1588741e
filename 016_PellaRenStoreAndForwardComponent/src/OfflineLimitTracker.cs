using System;
using PellaRen.StoreAndForwardComponent.Configuration;

namespace PellaRen.StoreAndForwardComponent
{
    /// <summary>
    /// Enforces two offline limits: how many days since the last online success, and the total
    /// approved amount still waiting for replay. A limit only applies while
    /// IAcknowledgeThisServerIsOffline is false.
    /// </summary>
    public class OfflineLimitTracker
    {
        readonly IOfflineLimitTrackerConfiguration _config;
        private decimal _currentAmount;
        private readonly ISafComponentDatabase _safDatabase;
        private readonly PellaRen.Components.OfflineTracker.ISfcLogger _logger;
        private readonly object _amountLock = new object();

        private OfflineLimitTracker(IOfflineLimitTrackerConfiguration config, ISafComponentDatabase safDatabase,
            PellaRen.Components.OfflineTracker.ISfcLogger logger)
        {
            _safDatabase = safDatabase;
            _logger = logger;
            _config = config;
            // The stored total is read only when the amount limit is enabled. If the read fails it
            // is -1, which lets 1 more through before the limit trips.
            if (config.OfflineMaxAmount > 0)
            {
                _currentAmount = GetTotalAmountOfOfflineTransactions();
            }
        }

        /// <summary>
        /// static instance of the tracker initialized by calling initialize
        /// </summary>
        public static OfflineLimitTracker Instance;

        /// <summary>
        /// Initializes the statically held instance
        /// </summary>
        /// <param name="config"></param>
        /// <param name="safDatabase"></param>
        /// <param name="logger"></param>
        public static void Initialize(IOfflineLimitTrackerConfiguration config, ISafComponentDatabase safDatabase,
            PellaRen.Components.OfflineTracker.ISfcLogger logger)
        {
            Instance = new OfflineLimitTracker(config, safDatabase, logger);
        }

        #region Default Limit
        /// <summary>
        /// A missing last-online date counts as offline since before any limit. A database read
        /// error also returns null, so it trips the day limit.
        /// </summary>
        private bool HasBeenOfflineSince(DateTime dateLimit)
        {
            if (!_config.IAcknowledgeThisServerIsOffline)
            {
                DateTime? lastNonOfflineDateUtc = GetLastNonOfflineDateUTC();
                if (lastNonOfflineDateUtc == null || lastNonOfflineDateUtc < dateLimit)
                {
                    return true;
                }
            }
            return false;
        }

        private DateTime? GetLastNonOfflineDateUTC()
        {
            try
            {
                return _safDatabase.GetLastNonOfflineDate();
            }
            catch (Exception e)
            {
                _logger.LogMessage(PellaRen.Components.OfflineTracker.LogLevel.Error,"Error calling GetLastNonOfflineDateUTC");
                _logger.LogMessage(e);
                return null;
            }
        }

        /// <summary>
        /// Determines if this POS has exceeded the maximum allowable number of days
        /// it is configured to operate in an Offline situation.
        /// </summary>
        /// <returns></returns>
        public bool ExceedsOfflineFailureHistory()
        {
            if (!_config.IAcknowledgeThisServerIsOffline)
            {
                // With OfflineMaxDays = 3, any last online success older than three days ago means
                // the limit is exceeded.
                var dateLimit = DateTime.UtcNow - new TimeSpan(_config.OfflineMaxDays, 0, 0, 0);
                return (HasBeenOfflineSince(dateLimit));
            }
            return false; // false means server is not exceeding limit
        }
        #endregion

        #region Amount Limit
        private decimal GetTotalAmountOfOfflineTransactions()
        {
            try
            {
                return _safDatabase.GetTotalApprovedAmount();
            }
            catch (Exception e)
            {
                _logger.LogMessage(PellaRen.Components.OfflineTracker.LogLevel.Error,"Error calling GetTotalAmountOfOfflineTransactions");
                _logger.LogMessage(e);
                return -1;
            }

        }

        /// <summary>
        /// Determines if the maximum offline amount is exceeded by current transactions
        /// </summary>
        /// <param name="amount"></param>
        /// <returns></returns>
        public bool ExceedsOfflineFailureAmount(decimal? amount)
        {
            return !_config.IAcknowledgeThisServerIsOffline && WouldExceedLimit(amount);
        }

        private bool WouldExceedLimit(decimal? amount)
        {
            // A zero or negative OfflineMaxAmount turns the amount check off completely.
            if (_config.OfflineMaxAmount <= 0)
            {
                return false; // limit is disabled
            }

            lock (_amountLock)
            {
                // With a null amount the sum is null and the comparison is false, so no limit is
                // reported. The check uses >=, so with a 500 limit, 400 already stored plus 100
                // new is refused.
                decimal? currentTransAmount = (_currentAmount + amount);
                decimal maxAmount = _config.OfflineMaxAmount;
                if (currentTransAmount >= maxAmount)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds amount to current tracking for offline limits.
        /// </summary>
        /// <param name="amount">amount to add</param>
        public void IncrementAmount(decimal amount)
        {
            // Incremented when a record is added and decremented on state changes, possibly from
            // the replay timer thread, so every change goes through _amountLock.
            lock (_amountLock)
            {
                _currentAmount += amount;
            }
        }

        /// <summary>
        /// Subtracts amount from current tracking for offline limits.
        /// </summary>
        /// <param name="amount">amount to subtract</param>
        public void DecrementAmount(decimal amount)
        {
            lock (_amountLock)
            {
                _currentAmount -= amount;
            }
        }
        #endregion
    }
}
