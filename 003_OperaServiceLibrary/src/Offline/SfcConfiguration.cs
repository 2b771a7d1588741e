/*
 * Supplies the store-and-forward component's settings from application configuration via
 * ConfigurationManagerEx, with the constants below as defaults. Each property reads its setting on
 * every access. The decline count and the two replay timers are clamped so that a negative setting
 * becomes 0. The database type, Sqlite unless configured otherwise, decides whether the connection
 * string is built from a root folder or taken from the FCC connection string entry.
 */
using System;
using System.Configuration;
using static System.Environment;
using PellaRen.StoreAndForwardComponent.Configuration;
using PellaRen.StoreAndForwardComponent.Enums;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.Offline
{
    /// <summary>
    /// Implementation of <see cref="ISfcConfiguration"/> for FCC's
    /// store-and-forward.
    /// </summary>
    internal class SfcConfiguration : ISfcConfiguration
    {
        private const int DEFAULT_REPLAY_FREQUENCY_IN_MINUTES = 5;
        /// <summary>
        /// Returned as is by ReplayFrequencyInSecondsMinimum; 300 seconds equals the 5-minute
        /// default replay interval.
        /// </summary>
        private const int DEFAULT_REPLAY_FREQUENCY_IN_SECONDS_MINIMUM = 300;
        private const int DEFAULT_DECLINE_REPLAY_FORCE_KEYED_COUNT = 2;
        private const bool DEFAULT_DECLINE_REPLAY_FORCE_KEYED = true;
        private const int DEFAULT_DECLINE_REPLAY_COUNT = 10;
        private const int DEFAULT_FAILURE_REPLAY_TIMER = 5;
        private const int DEFAULT_REJECT_REPLAY_TIMER = 1440;
        private const int DEFAULT_OFFLINE_FAILURE_PURGE_AGE = 2;
        private const int DEFAULT_OFFLINE_REPLAY_DAYS = 0;
        private const bool DEFAULT_ALLOW_ERROR_RESULT_REPLAY = false;
        private const int DEFAULT_POISON_REPLAY_LIMIT = int.MaxValue;
        private const int DEFAULT_PURGE_TIMEOUT = 90;

        private static ISfcConfiguration _instance;
        public static ISfcConfiguration Instance
        {
            // Built on first read and then held in the static field.
            get { _instance = _instance ?? new SfcConfiguration(); return _instance; }
        }

        public DatabaseType DatabaseType
        {
            get
            {
                // Sqlite is used when DatabaseType is not configured.
                return ConfigurationManagerEx.GetEnumSetting("DatabaseType", DatabaseType.Sqlite);
            }
        }

        public string ConnectionString
        {
            get
            {
                // Compares against the DatabaseType property, so that setting is read again here.
                if (DatabaseType == DatabaseType.Sqlite)
                {
                    // With an empty root the path becomes "\Offline.db" ("/Offline.db" off Windows), the root of the current
                    // drive. Environment variables such as %ProgramData% are expanded.
                    var sqlitePath = ExpandEnvironmentVariables(ConfigurationManagerEx.GetStringSetting("SqliteDatabaseRootPath", "") ?? "");
                    return @"Data Source=" + sqlitePath + System.IO.Path.DirectorySeparatorChar + "Offline.db";
                }
                else
                {
                    // A missing FCC entry yields an empty string rather than null.
                    return ExpandEnvironmentVariables(ConfigurationManager.ConnectionStrings["FCC"]?.ConnectionString ?? "");
                }
            }
        }

        public int ReplayFrequencyInSeconds
        {
            get
            {
                // The minute-based offlineCheckFrequency wins when it is above zero, so a value of
                // 2 gives 120 seconds. At 0 or unset, saf.replayInterval is used instead, 5
                // minutes by default, which gives 300.
                var oldReplayFrequency = ConfigurationManagerEx.GetIntSetting("offlineCheckFrequency", 0);
                if (oldReplayFrequency > 0)
                {
                    return oldReplayFrequency * 60;
                }

                var newReplayFrequency = ConfigurationManagerEx.GetIntSetting("saf.replayInterval", DEFAULT_REPLAY_FREQUENCY_IN_MINUTES);
                return newReplayFrequency * 60; // convert minutes to seconds
            }
        }

        public int ReplayFrequencyInSecondsMinimum
        {
            // Fixed, not read from configuration.
            get { return DEFAULT_REPLAY_FREQUENCY_IN_SECONDS_MINIMUM; }
        }

        /// <summary>
        /// The number of decline replay attempts performed before flagged the transaction to be forced keyed.
        /// </summary>
        public int DeclineReplayForceKeyedCount
        {
            get { return ConfigurationManagerEx.GetIntSetting("saf.DeclineReplayForceKeyedCount", DEFAULT_DECLINE_REPLAY_FORCE_KEYED_COUNT); }
        }

        /// <summary>
        /// Specifies whether or not decline transactions are forced keyed.
        /// </summary>
        public bool DeclineReplayForceKeyed
        {
            get { return ConfigurationManagerEx.GetBooleanSetting("saf.DeclineReplayForceKeyed", DEFAULT_DECLINE_REPLAY_FORCE_KEYED); }
        }

        public int DeclineReplayCount
        {
            // Math.Max keeps the count from going below zero, so a setting of -3 reads as 0.
            get { return Math.Max(0, ConfigurationManagerEx.GetIntSetting("saf.DeclineReplayCount", DEFAULT_DECLINE_REPLAY_COUNT)); }
        }

        public int FailureReplayTimer
        {
            get
            {
                return Math.Max(0, ConfigurationManagerEx.GetIntSetting("saf.FailureReplayTimer", DEFAULT_FAILURE_REPLAY_TIMER));
            }
        }

        public int RejectReplayTimer
        {
            // Clamped the same way, with a default of 1440 when saf.RejectReplayTimer is absent.
            get { return Math.Max(0, ConfigurationManagerEx.GetIntSetting("saf.RejectReplayTimer", DEFAULT_REJECT_REPLAY_TIMER)); }
        }

        public int OfflineFailurePurgeAge
        {
            get { return ConfigurationManagerEx.GetIntSetting("offlineFailurePurgeAge", DEFAULT_OFFLINE_FAILURE_PURGE_AGE); }
        }

        public int OfflineReplayDays
        {
            // Defaults to 0 when offlineReplayDays is unset.
            get { return ConfigurationManagerEx.GetIntSetting("offlineReplayDays", DEFAULT_OFFLINE_REPLAY_DAYS); }
        }

        public bool AllowErrorResultReplay
        {
            // Backed by the key saf.useNativePoisonControl, which is false when absent.
            get { return ConfigurationManagerEx.GetBooleanSetting("saf.useNativePoisonControl", DEFAULT_ALLOW_ERROR_RESULT_REPLAY); }
        }

        public int PoisonReplayLimit
        {
            // Defaults to int.MaxValue when the key is not set.
            get { return ConfigurationManagerEx.GetIntSetting("saf.poisonReplayLimit", DEFAULT_POISON_REPLAY_LIMIT); }
        }

        public int PurgeTimeout
        {
            get { return ConfigurationManagerEx.GetIntSetting("saf.purgeTimeout", DEFAULT_PURGE_TIMEOUT); }
        }
    }
}
