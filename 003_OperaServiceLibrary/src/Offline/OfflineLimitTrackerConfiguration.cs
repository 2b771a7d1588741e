/*
 * Serves offline limits to the store-and-forward tracker from application settings through
 * ConfigurationManagerEx, reading each value on every property access instead of caching it.
 */
using PellaRen.StoreAndForwardComponent.Configuration;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.Offline
{
    /// <summary>
    /// Implementation of <see cref="IOfflineLimitTrackerConfiguration"/> for FCC's
    /// store-and-forward.
    /// </summary>
    internal class OfflineLimitTrackerConfiguration : IOfflineLimitTrackerConfiguration
    {
        private const int DEFAULT_OFFLINE_MAX_DAYS = 20;

        private static IOfflineLimitTrackerConfiguration _instance;
        public static IOfflineLimitTrackerConfiguration Instance
        {
            // Built on first read and then held in the static field.
            get { _instance = _instance ?? new OfflineLimitTrackerConfiguration(); return _instance; }
        }

        public bool IAcknowledgeThisServerIsOffline
        {
            get
            {
                // Reads the key iAcknowledgeThisServerIsNotOnline, which is false when absent.
                return ConfigurationManagerEx.GetBooleanSetting("iAcknowledgeThisServerIsNotOnline", false);
            }
        }

        public int OfflineMaxDays
        {
            get
            {
                return ConfigurationManagerEx.GetIntSetting("offlineMaxDays", DEFAULT_OFFLINE_MAX_DAYS);
            }
        }

        public decimal OfflineMaxAmount
        {
            get
            {
                // Defaults to 0 when offlineMaxAmount is not set.
                return ConfigurationManagerEx.GetDecimalSetting("offlineMaxAmount", 0m);
            }
        }
    }
}
