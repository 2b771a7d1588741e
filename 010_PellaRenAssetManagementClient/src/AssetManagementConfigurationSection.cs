/*
 * Loads the settings from a custom configuration section, caches them in a static field, and turns
 * the raw attributes into an AssetManagementSettings object with derived endpoint URIs and clamped
 * timeouts. GetAssetManagementSettings returns the cached object, or builds it either from the
 * application configuration or from the file in CustomConfigFile. For an explicit file it first
 * tries the standard mapped-configuration API; if that yields nothing it parses the XML itself and
 * deserializes the section element by hand. Every path ends in GetRuntimeObject, which holds the
 * validation and the derivation rules. CustomConfigFile must be set before the first load, or
 * after Reset.
 */
using PellaRen.AssetManagement.Client.Queue;
using System;
using System.Configuration;
using System.IO;
using System.Threading;
using System.Xml;

namespace PellaRen.AssetManagement.Client
{
    internal class AssetManagementConfigurationSection : ConfigurationSection
    {
        /// <summary>
        /// Shared cache of the last built settings; null means nothing has been loaded or Reset has
        /// cleared it.
        /// </summary>
        internal static AssetManagementSettings _assetManagementSettings;
        /// <summary>
        /// A null or empty path makes GetAssetManagementSettings read the application's own
        /// configuration instead of a separate file.
        /// </summary>
        internal static string _customConfigFile = null;

        /// <summary>
        /// Relative to BaseUrl; see GetRuntimeObject for how a missing trailing slash on the base
        /// changes the combined URI.
        /// </summary>
        internal const string CommandCheckEndpoint = "cmd/commands/check/";

        private const string AssetManagementSettingsSectionName = "assetManagementSettings";

        private const string BaseUrlAttributeName = "baseUrl";
        private const string ActivationUrlAttributeName = "activationUrl";

        private const string CredentialActivationEndpoint = "ActivateMiddleware";
        private const string CommandEndpoint = "cmd/commands/";
        private const string EcosystemEventEndpoint = "eco/events/";
        private const string MpcMappingEndpoint = "cfg/property/mapping/";

        private const string PasswordLifetimeAttributeName = "passwordLifetime";
        private const int PasswordLifetimeDefaultValue = 0;

        private const string ActivationLockTimeoutAttributeName = "activationLockTimeout";
        /// <summary>
        /// RegistrationLockTimeoutDefaultValue below is likewise in milliseconds, giving 90 s.
        /// </summary>
        private const int ActivationLockTimeoutDefaultValue = 10000; // 10 s.

        private const string RegistrationLockTimeoutAttributeName = "registrationLockTimeout";
        private const string ProxyUrlAttributeName = "proxyUrl";
        private const int RegistrationLockTimeoutDefaultValue = 90000;

        private const string QueueTypeAttributeName = "queue.type";
        private const QueueType QueueTypeDefaultValue = QueueType.Sqlite;

        private const string SqliteDatabasePathAttributeName = "sqlite.DatabasePath";
        private const string SqliteDatabasePathDefaultValue = null;

        private const string SqliteFileCachePurgeDaysAttributeName = "sqlite.FileCachePurgeDays";
        private const int SqliteFileCachePurgeDaysDefaultValue = 0;

        //SQLite MessagePurgeDays
        private const string SqliteMessagePurgeDaysAttributeName = "sqlite.MessagePurgeDays";
        private const int SqliteMessagePurgeDaysDefaultValue = 0;

        //SQLite DeadMessagePurgeDays
        private const string SqliteDeadMessagePurgeDaysAttributeName = "sqlite.DeadMessagePurgeDays";
        private const int SqliteDeadMessagePurgeDaysDefaultValue = 0;

        private const string QueueReplayThrottleMsAttributeName = "queue.ReplayThrottleMS";
        private const int QueueReplayThrottleMsDefaultValue = 10;

        private const string QueueRetryMinutesAttributeName = "queue.RetryMinutes";
        private const int QueueRetryMinutessDefaultValue = 15;

        private const string QueueMessageMaximumRetryAfterMinutesAttributeName = "queue.MessageMaximumRetryAfterMinutes";
        private const int QueueMessageMaximumRetryAfterMinutesDefaultValue = 10;

        private const string QueueMessageRetryCountAttributeName = "queue.MessageRetryCount";
        private const int QueueMessageRetryCountDefaultValue = 0;

        private const string QueueMaximumInitialDelayMinutesName = "queue.MaximumInitialDelayMinutes";
        private const int QueueMaximumInitialDelayMinutesDefaultValue = 1;

        /// <summary>
        /// Clears only the cache; the next GetAssetManagementSettings call reloads, and
        /// CustomConfigFile becomes settable again.
        /// </summary>
        public static void Reset() => _assetManagementSettings = null;

        /// <summary>
        /// Returns the cached settings, loading them when none are cached or when refresh is true;
        /// a missing section in the application configuration throws ConfigurationErrorsException.
        /// </summary>
        public static AssetManagementSettings GetAssetManagementSettings(bool refresh = false)
        {
            // Snapshot of the field, used below as the comparand so a concurrent load is not
            // overwritten.
            var settings = _assetManagementSettings;

            if (settings == null || refresh)
            {
                AssetManagementSettings newSettings;

                // A custom file takes priority over the application configuration whenever one is
                // set.
                if (!string.IsNullOrEmpty(_customConfigFile)) {
                    newSettings = GetAssetManagementSettingsFromConfigFile(_customConfigFile);
                }
                else
                {
                    // GetSection runs GetRuntimeObject, so the object returned here is already an
                    // AssetManagementSettings.
                    newSettings = (AssetManagementSettings)ConfigurationManager.GetSection(AssetManagementSettingsSectionName);
                    if (newSettings == null)
                        throw new ConfigurationErrorsException("Missing assetManagementSettings section in configuration");
                }
                // Stores the new object only if the field still holds the snapshot; if another
                // thread stored first, its object is kept and this one is discarded.
                Interlocked.CompareExchange(ref _assetManagementSettings, newSettings, settings);
            }

            // Reads the field again rather than returning newSettings, so all racing callers get
            // the same stored instance.
            return _assetManagementSettings;
        }


        /// <summary>
        /// Builds settings from the given file each time and never touches the static cache; a
        /// missing file throws.
        /// </summary>
        public static AssetManagementSettings GetAssetManagementSettingsFromConfigFile(string configFilePath)
        {
            if (!File.Exists(configFilePath))
                throw new ConfigurationErrorsException(configFilePath + " does not exist");

            // The standard configuration API is tried first; it fails or finds nothing when, for
            // example, the section is not declared in the file.
            if (TryGetAssetManagetSettingsFromConfigFile(configFilePath, out var result))
            {
                return result;
            }

            // Fallback: finds the first assetManagementSettings element at any depth in the
            // document and deserializes it into a new section instance.
            using (var xr = new XmlNodeReader(GetXmlDocument(configFilePath).SelectSingleNode($"//{AssetManagementSettingsSectionName}")))
                return GetConfigurationSectionFrom(xr);

        }

        /// <summary>
        /// Returns false instead of throwing when the file cannot be opened as a mapped
        /// configuration or the section is absent or of another type.
        /// </summary>
        private static bool TryGetAssetManagetSettingsFromConfigFile(string configFilePath, out AssetManagementSettings settings)
        {
            settings = null;
            try
            {
                var fileMap = new ConfigurationFileMap(configFilePath);
                // Opens the file as machine-level configuration, so the section must be declared
                // inside this file itself.
                var config = ConfigurationManager.OpenMappedMachineConfiguration(fileMap);
                // The type check also covers a null section, leaving settings null.
                if(config.GetSection(AssetManagementSettingsSectionName) is AssetManagementConfigurationSection section)
                {
                    settings = section.GetRuntimeObject() as AssetManagementSettings;
                }
            }
            catch //deliberate: fall back to use other method if not available via Open(Mapped)MachineConfiguration
            { }
            return settings != null;
        }

        /// <summary>
        /// Gets the runtime object of our custom configuration section.
        /// </summary>
        /// <returns>Configured AssetManagementSettings</returns>
        protected override object GetRuntimeObject()
        {
            // BaseUrl is the only required attribute; every other attribute has a default or may
            // stay empty.
            if (string.IsNullOrWhiteSpace(BaseUrl))
                throw new ConfigurationErrorsException("Missing baseUrl setting in configuration");

            var baseUri = new Uri(BaseUrl);
            var uri = !string.IsNullOrWhiteSpace(ActivationUrl) ? new Uri(ActivationUrl) : null;
            // CredentialActivationUrl exists only when an activation URL is configured; otherwise
            // both stay null.
            var credentialActivationUrl = uri != null ? new Uri(uri, CredentialActivationEndpoint) : null;

            // PasswordLifetime is in days and becomes hours only at 2 days or more: 3 gives 72,
            // while 0 or 1 gives null. Both lock timeouts are raised to at least 1 ms, so 0 or a
            // negative value becomes 1.
            var settings = new AssetManagementSettings()
            {
                ActivationUrl = uri,
                CredentialActivationUrl = credentialActivationUrl,
                BaseUrl = baseUri,
                CommandUrl = new Uri(baseUri, CommandEndpoint),
                CommandCheckUrl = new Uri(baseUri, CommandCheckEndpoint),
                EcosystemEventUrl = new Uri(baseUri, EcosystemEventEndpoint),
                MpcMappingUrl =  new Uri(baseUri, MpcMappingEndpoint),

                PasswordLifetimeInHours = PasswordLifetime >= 2 ? (int?)(Math.Max(2, PasswordLifetime) * 24) : null,

                ActivationLockTimeoutInMilliseconds = Math.Max(ActivationLockTimeout, 1),
                RegistrationLockTimeoutInMilliseconds = Math.Max(RegistrationLockTimeout, 1),
                ProxyUrl = ProxyUrl,
                QueueType = QueueType,
                SqliteDatabasePath = SqliteDatabasePath,
                SqliteMessagePurgeDays = SqliteMessagePurgeDays,
                SqliteDeadMessagePurgeDays = SqliteDeadMessagePurgeDays,
                SqliteFileCachePurgeDays = SqliteFileCachePurgeDays,
                QueueMessageRetryCount = QueueMessageRetryCount,
                QueueReplayThrottleMs = QueueReplayThrottleMs,
                QueueRetryMinutes = QueueRetryMinutes,
                QueueMessageMaximumRetryAfterMinutes = QueueMessageMaximumRetryAfterMinutes,
                QueueMaximumInitialDelayMinutes = QueueMaximumInitialDelayMinutes
            };
            return settings;
        }

        /// <summary>
        /// Used when the XML is parsed by hand; DeserializeSection fills the attribute values from
        /// the reader positioned on the section element.
        /// </summary>
        private static AssetManagementSettings GetConfigurationSectionFrom(XmlReader xmlReader)
        {
            var section = new AssetManagementConfigurationSection();
            section.DeserializeSection(xmlReader);
            return (AssetManagementSettings)section.GetRuntimeObject();
        }

        /// <summary>
        /// Loads the file with external resource resolution turned off; if the first load throws,
        /// it loads again with DTD processing set to Ignore.
        /// </summary>
        private static XmlDocument GetXmlDocument(string filePath)
        {
            var config = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched during Load.
            config.XmlResolver = null;
            try
            {
                config.Load(filePath);
            }
            catch
            {
                // A second failure here is not caught and propagates to the caller.
                var path = filePath;
                var xrs = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore };
                using (var xr = XmlReader.Create(path, xrs))
                    config.Load(xr);
            }
            return config;
        }

        /// <summary>
        /// Returning true makes unknown attributes be ignored rather than rejected with a
        /// configuration error.
        /// </summary>
        protected override bool OnDeserializeUnrecognizedAttribute(string name, string value)
        {
            return true;
        }
        /// <summary>
        /// Likewise ignores unknown child elements inside the section.
        /// </summary>
        protected override bool OnDeserializeUnrecognizedElement(string elementName, System.Xml.XmlReader reader)
        {
            return true;
        }

        /// <summary>
        /// The setter throws once settings are cached, so set it before the first
        /// GetAssetManagementSettings call or after Reset.
        /// </summary>
        public static string CustomConfigFile
        {
            get { return _customConfigFile; }
            set
            {
                if (_assetManagementSettings != null)
                    throw new Exception("Settings already loaded");
                _customConfigFile = value;
            }
        }

        /// <summary>
        /// Gets the URL to the Enterprise server.
        /// </summary>
        [ConfigurationProperty(BaseUrlAttributeName)]
        private string BaseUrl => (string)this[BaseUrlAttributeName];

        /// <summary>
        /// Gets the URL that will be used for activation. Can be blank if running in Emulator environment.
        /// </summary>
        [ConfigurationProperty(ActivationUrlAttributeName)]
        private string ActivationUrl => (string)this[ActivationUrlAttributeName];

        /// <summary>
        /// How many 'day' of password validity.
        /// </summary>
        [ConfigurationProperty(PasswordLifetimeAttributeName, DefaultValue = PasswordLifetimeDefaultValue)]
        private int PasswordLifetime
        {
            get => (int)this[PasswordLifetimeAttributeName];
        }

        /// <summary>
        /// Activation lock timeout in milliseconds.
        /// </summary>
        [ConfigurationProperty(ActivationLockTimeoutAttributeName, DefaultValue = ActivationLockTimeoutDefaultValue)]
        private int ActivationLockTimeout => (int)this[ActivationLockTimeoutAttributeName];

        /// <summary>
        /// Value in milliseconds, clamped to at least 1 in GetRuntimeObject.
        /// </summary>
        [ConfigurationProperty(RegistrationLockTimeoutAttributeName, DefaultValue = RegistrationLockTimeoutDefaultValue)]
        private int RegistrationLockTimeout => (int)this[RegistrationLockTimeoutAttributeName];

        /// <summary>
        /// The configuration system converts the attribute text to a Uri; it stays null when the
        /// attribute is absent.
        /// </summary>
        [ConfigurationProperty(ProxyUrlAttributeName, DefaultValue = null)]
        private Uri ProxyUrl => (Uri)this[ProxyUrlAttributeName];

        /// <summary>
        /// The attribute is read as text and parsed by name here.
        /// </summary>
        [ConfigurationProperty(QueueTypeAttributeName, DefaultValue = QueueTypeDefaultValue)]
        private QueueType QueueType
        {
            // Enum.TryParse is case-sensitive in this overload, so a name in the wrong case also
            // falls back to Sqlite.
            get
            //deliberant: if some input is not parsed, fall back to default local queue. 
            //Not breaking on a minor configuration error since this is internal functionality and not relevant do EDI
            // otherwise it make sense to break.
            => System.Enum.TryParse(this[QueueTypeAttributeName]?.ToString(), out QueueType result) ? result : QueueTypeDefaultValue;
        }

        /// <summary>
        /// Null by default; it is passed through to the settings unchanged.
        /// </summary>
        [ConfigurationProperty(SqliteDatabasePathAttributeName, DefaultValue = SqliteDatabasePathDefaultValue)]
        private string SqliteDatabasePath => (string)this[SqliteDatabasePathAttributeName];

        /// <summary>
        /// How many days we will wait before deleting files that have been cached for store and forward
        /// </summary>
        [ConfigurationProperty(SqliteFileCachePurgeDaysAttributeName, DefaultValue = SqliteFileCachePurgeDaysDefaultValue)]
        private int SqliteFileCachePurgeDays => (int)this[SqliteFileCachePurgeDaysAttributeName];

        //SQLite MessagePurgeDays
        [ConfigurationProperty(SqliteMessagePurgeDaysAttributeName, DefaultValue = SqliteMessagePurgeDaysDefaultValue)]
        private int SqliteMessagePurgeDays => (int)this[SqliteMessagePurgeDaysAttributeName];

        //SQLite DeadMessagePurgeDays
        [ConfigurationProperty(SqliteDeadMessagePurgeDaysAttributeName, DefaultValue = SqliteDeadMessagePurgeDaysDefaultValue)]
        private int SqliteDeadMessagePurgeDays => (int)this[SqliteDeadMessagePurgeDaysAttributeName];

        /// <summary>
        /// Default 10 ms, passed through without clamping, as are the other queue values below.
        /// </summary>
        [ConfigurationProperty(QueueReplayThrottleMsAttributeName, DefaultValue = QueueReplayThrottleMsDefaultValue)]
        private int QueueReplayThrottleMs => (int)this[QueueReplayThrottleMsAttributeName];


        /// <summary>
        /// Default 15 minutes.
        /// </summary>
        [ConfigurationProperty(QueueRetryMinutesAttributeName, DefaultValue = QueueRetryMinutessDefaultValue)]
        private int QueueRetryMinutes => (int)this[QueueRetryMinutesAttributeName];


        /// <summary>
        /// Default 10 minutes.
        /// </summary>
        [ConfigurationProperty(QueueMessageMaximumRetryAfterMinutesAttributeName, DefaultValue = QueueMessageMaximumRetryAfterMinutesDefaultValue)]
        private int QueueMessageMaximumRetryAfterMinutes => (int)this[QueueMessageMaximumRetryAfterMinutesAttributeName];


        /// <summary>
        /// Default 0.
        /// </summary>
        [ConfigurationProperty(QueueMessageRetryCountAttributeName, DefaultValue = QueueMessageRetryCountDefaultValue)]
        private int QueueMessageRetryCount => (int)this[QueueMessageRetryCountAttributeName];

        /// <summary>
        /// Default 1 minute.
        /// </summary>
        [ConfigurationProperty(QueueMaximumInitialDelayMinutesName, DefaultValue = QueueMaximumInitialDelayMinutesDefaultValue)]
        private int QueueMaximumInitialDelayMinutes => (int)this[QueueMaximumInitialDelayMinutesName];
    }
}
