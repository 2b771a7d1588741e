/*
 * Public view of the parsed configuration, with static helpers that forward to
 * AssetManagementConfigurationSection. Instances are built in its GetRuntimeObject, which derives
 * the internal endpoint URIs from BaseUrl and clamps the timeouts. Public members expose only the
 * URLs, the proxy and the activation timeout, while queue and storage values stay internal to the
 * assembly.
 */
using PellaRen.AssetManagement.Client.Queue;
using System;

namespace PellaRen.AssetManagement.Client
{
    public class AssetManagementSettings
    {
        /// <summary>
        /// Returns the cached settings and loads them on first use.
        /// </summary>
        public static AssetManagementSettings GetSettings() => AssetManagementConfigurationSection.GetAssetManagementSettings();
        public static void Reset() => AssetManagementConfigurationSection.Reset();
        /// <summary>
        /// Reads the given file every time and bypasses the cache used by GetSettings.
        /// </summary>
        public static AssetManagementSettings GetSettingsFromConfigFile(string configFilePath) => AssetManagementConfigurationSection.GetAssetManagementSettingsFromConfigFile(configFilePath);
        /// <summary>
        /// Setting this after settings have been loaded throws; call Reset first.
        /// </summary>
        public static string CustomConfigFile
        {
            get { return AssetManagementConfigurationSection.CustomConfigFile; }
            set { AssetManagementConfigurationSection.CustomConfigFile = value; }
        }

        public Uri BaseUrl { get; internal set; }
        public Uri ActivationUrl { get; internal set; }
        /// <summary>
        /// Unlike the other URLs this has a public setter, so code outside the assembly can replace
        /// it.
        /// </summary>
        public Uri CredentialActivationUrl { get; set; }

        /// <summary>
        /// Gets or sets ProxyUrl.
        /// </summary>
        public Uri ProxyUrl { get; internal set; }

        public int ActivationLockTimeoutInMilliseconds { get; internal set; }


        internal Uri CommandUrl { get; set; }
        internal Uri CommandCheckUrl { get; set; }
        internal Uri EcosystemEventUrl { get; set; }
        internal Uri MpcMappingUrl { get; set; }
        /// <summary>
        /// Null when the configured lifetime is under 2 days; otherwise days multiplied by 24.
        /// </summary>
        internal int? PasswordLifetimeInHours { get; set; }
        /// <summary>
        /// Never below 1, like ActivationLockTimeoutInMilliseconds.
        /// </summary>
        internal int RegistrationLockTimeoutInMilliseconds { get; set; }
        internal QueueType QueueType { get; set; }
        internal string SqliteDatabasePath { get; set; }
        internal int SqliteFileCachePurgeDays { get; set; }
        internal int SqliteMessagePurgeDays { get; set; }
        internal int SqliteDeadMessagePurgeDays { get; set; }
        internal int QueueMessageRetryCount { get; set; }
        internal int QueueReplayThrottleMs { get; set; }
        internal int QueueRetryMinutes { get; set; }
        internal int QueueMessageMaximumRetryAfterMinutes { get; set; }
        internal int QueueMaximumInitialDelayMinutes { get; set; }

    }
}
