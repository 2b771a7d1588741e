using PellaRen.StoreAndForwardComponent.Enums;

namespace PellaRen.StoreAndForwardComponent.Configuration
{
    /// <summary>
    /// Store-and-forward settings. Timers are in minutes, ages in days.
    /// </summary>
    public interface ISfcConfiguration
    {
        DatabaseType DatabaseType { get; }
        string ConnectionString { get; }
        int ReplayFrequencyInSeconds { get; }
        int ReplayFrequencyInSecondsMinimum { get; }
        bool DeclineReplayForceKeyed { get; }
        int DeclineReplayForceKeyedCount { get; }
        int DeclineReplayCount { get; }
        int FailureReplayTimer { get; }
        int RejectReplayTimer { get; }
        int OfflineFailurePurgeAge { get; }
        int OfflineReplayDays { get; }
        bool AllowErrorResultReplay { get; }
        int PoisonReplayLimit { get; }

        /// <summary>
        /// Seconds a truncate may wait for the database.
        /// </summary>
        int PurgeTimeout { get; }
    }
}
