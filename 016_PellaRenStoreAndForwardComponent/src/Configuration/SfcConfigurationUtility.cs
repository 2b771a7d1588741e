using PellaRen.Components.OfflineTracker;
using PellaRen.StoreAndForwardComponent.Enums;

namespace PellaRen.StoreAndForwardComponent.Configuration
{
    public static class SfcConfigurationUtility
    {
        /// <summary>
        /// Copies the settings once. A replay frequency below the minimum is raised to it, and
        /// negative counts and timers become 0.
        /// </summary>
        public static ISfcConfiguration CreateDefaultConfig(ISfcConfiguration config, ISfcLogger logger)
        {
            var result = new Settings(config);
            if (result.ReplayFrequencyInSeconds < result.ReplayFrequencyInSecondsMinimum)
            {
                logger?.LogMessage(LogLevel.Warning, "ReplayFrequencyInSeconds {0} is below the minimum, using {1}.", result.ReplayFrequencyInSeconds, result.ReplayFrequencyInSecondsMinimum);
                result.ReplayFrequencyInSeconds = result.ReplayFrequencyInSecondsMinimum;
            }
            return result;
        }

        private sealed class Settings : ISfcConfiguration
        {
            public Settings(ISfcConfiguration c)
            {
                DatabaseType = c.DatabaseType;
                ConnectionString = c.ConnectionString;
                ReplayFrequencyInSeconds = c.ReplayFrequencyInSeconds;
                ReplayFrequencyInSecondsMinimum = c.ReplayFrequencyInSecondsMinimum;
                DeclineReplayForceKeyed = c.DeclineReplayForceKeyed;
                DeclineReplayForceKeyedCount = c.DeclineReplayForceKeyedCount;
                DeclineReplayCount = System.Math.Max(0, c.DeclineReplayCount);
                FailureReplayTimer = System.Math.Max(0, c.FailureReplayTimer);
                RejectReplayTimer = System.Math.Max(0, c.RejectReplayTimer);
                OfflineFailurePurgeAge = c.OfflineFailurePurgeAge;
                OfflineReplayDays = c.OfflineReplayDays;
                AllowErrorResultReplay = c.AllowErrorResultReplay;
                PoisonReplayLimit = c.PoisonReplayLimit;
                PurgeTimeout = c.PurgeTimeout;
            }

            public DatabaseType DatabaseType { get; }
            public string ConnectionString { get; }
            public int ReplayFrequencyInSeconds { get; set; }
            public int ReplayFrequencyInSecondsMinimum { get; }
            public bool DeclineReplayForceKeyed { get; }
            public int DeclineReplayForceKeyedCount { get; }
            public int DeclineReplayCount { get; }
            public int FailureReplayTimer { get; }
            public int RejectReplayTimer { get; }
            public int OfflineFailurePurgeAge { get; }
            public int OfflineReplayDays { get; }
            public bool AllowErrorResultReplay { get; }
            public int PoisonReplayLimit { get; }
            public int PurgeTimeout { get; }
        }
    }
}
