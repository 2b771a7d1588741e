using PellaRen.Components.OfflineTracker;

namespace PellaRen.StoreAndForwardComponent.Configuration
{
    public static class OfflineLimitTrackerConfigurationUtility
    {
        /// <summary>
        /// Used when the configured day limit is zero or less.
        /// </summary>
        public const int DefaultOfflineMaxDays = 20;

        /// <summary>
        /// Copies the settings once, putting the default in place of a day limit that is not
        /// positive. A negative amount limit becomes 0 (off).
        /// </summary>
        public static OfflineLimitTrackerConfiguration CreateDefaultConfig(IOfflineLimitTrackerConfiguration config, ISfcLogger logger)
        {
            var result = new OfflineLimitTrackerConfiguration
            {
                IAcknowledgeThisServerIsOffline = config.IAcknowledgeThisServerIsOffline,
                OfflineMaxDays = config.OfflineMaxDays,
                OfflineMaxAmount = config.OfflineMaxAmount < 0 ? 0 : config.OfflineMaxAmount
            };
            if (result.OfflineMaxDays <= 0)
            {
                logger?.LogMessage(LogLevel.Warning, "OfflineMaxDays {0} is not valid, using {1}.", result.OfflineMaxDays, DefaultOfflineMaxDays);
                result.OfflineMaxDays = DefaultOfflineMaxDays;
            }
            return result;
        }
    }
}
