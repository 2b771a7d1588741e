namespace RbaLib.Upp
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;
    using MsrLib;
    using MsrLib.Enums;
    using MsrLib.Logging;
    using RbaLib.Upp.Barcode;
    using RbaLib.Upp.Configuration;
    using RbaLib.Upp.Configuration.Audio;
    using RbaLib.Upp.Configuration.ManualEntry;
    using RbaLib.Upp.Emv;
    using RbaLib.Upp.Enums;
    using RbaLib.Upp.EmvUtilities;
    using RbaLib.Upp.Keycards;
    using RbaLib.Upp.Messages;
    using RbaLib.Upp.Messages.MerchantWriteRequestCommands;
    using RbaLib.Upp.Utilities;

    /// <summary>
    /// Reads and keeps the configuration of a UPP terminal: its unit data ("07."), health data
    /// ("08."), configuration ids ("61." read, "60." write), variables ("29." read, "28." write)
    /// and the driver's JSON configuration file on the terminal ("65."). The values are read in
    /// <see cref="Initialize"/> and again in <see cref="Reload"/>; the properties answer from what
    /// was read, and a write updates it and raises <see cref="PropertyChanged"/>.
    /// </summary>
    /// <remarks>
    /// Every exchange with the terminal goes through the comm manager, so it must run on the
    /// dispatch thread like the rest of the driver.
    /// </remarks>
    internal sealed class UppConfigurationManager : INotifyPropertyChanged
    {
        /// <summary>Configuration group of the EMV AID settings, one AID per index.</summary>
        private const int EmvAidConfigurationGroup = 21;

        /// <summary>Number of EMV AID setting slots in the group.</summary>
        private const int EmvAidConfigurationCount = 16;

        /// <summary>Timeout of each configuration exchange, in milliseconds.</summary>
        private const int ConfigurationTimeout = 15000;

        /// <summary>Every configuration id the driver knows, read together.</summary>
        private static readonly ConfigurationId[] KnownConfigurationIds = GetKnownConfigurationIds();

        /// <summary>The property whose value a configuration id backs, for PropertyChanged.</summary>
        private static readonly Dictionary<ConfigurationId, string> PropertyNames = new Dictionary<ConfigurationId, string>
        {
            { UppConfigurationIds.BarcodeDeviceType, "BarcodeDeviceType" },
            { UppConfigurationIds.IsInteracEnabled, "IsInteracEnabled" },
            { UppConfigurationIds.HostSupportClass, "HostSupportModule" },
            { UppConfigurationIds.UseUtf8Encoding, "DeviceEncoding" },
        };

        /// <summary>Card type configuration ids (group 11) and the payment type each describes.</summary>
        private static readonly KeyValuePair<UppPaymentType, ConfigurationId>[] CardInfoIds =
        {
            new KeyValuePair<UppPaymentType, ConfigurationId>(UppPaymentType.DEBIT, UppConfigurationIds.CardId01),
            new KeyValuePair<UppPaymentType, ConfigurationId>(UppPaymentType.CREDIT, UppConfigurationIds.CardId02),
            new KeyValuePair<UppPaymentType, ConfigurationId>(UppPaymentType.EBT_CASH, UppConfigurationIds.CardId03),
            new KeyValuePair<UppPaymentType, ConfigurationId>(UppPaymentType.EBT_FOOD_STAMP, UppConfigurationIds.CardId04),
            new KeyValuePair<UppPaymentType, ConfigurationId>(UppPaymentType.STORE_CHARGE, UppConfigurationIds.CardId05),
            new KeyValuePair<UppPaymentType, ConfigurationId>(UppPaymentType.LOYALTY, UppConfigurationIds.CardId06),
            new KeyValuePair<UppPaymentType, ConfigurationId>(UppPaymentType.PAYPAL, UppConfigurationIds.CardId07),
        };

        private readonly UppMsrDevice _device;
        private readonly UppCommManager _commManager;
        private readonly IMsrLogger _logger;

        private readonly Dictionary<ConfigurationId, string> _configuration = new Dictionary<ConfigurationId, string>();
        private readonly Dictionary<char, string> _keyTable = new Dictionary<char, string>();
        private UnitDataResponse _unitData;
        private HealthStatusResponse _healthStatus;
        private UppConfigurationFile _configurationFile = new UppConfigurationFile(UppConfigurationFile.CurrentVersion, null, null, null);
        private string _defaultContactlessConfigFile = string.Empty;
        private bool _isMasterKeyAvailable;

        public event PropertyChangedEventHandler PropertyChanged;

        public UppConfigurationManager(UppMsrDevice device, UppCommManager commManager, IMsrLogger logger)
        {
            _device = device ?? throw new ArgumentNullException("device");
            _commManager = commManager ?? throw new ArgumentNullException("commManager");
            _logger = logger ?? throw new ArgumentNullException("logger");

            DeviceEncoding = Utils.UppEncoding;
            EmvContactSuspendSteps = new UppEmvTransactionStepCollection();
        }

        #region Device data

        /// <summary>
        /// The encoding of the text sent to and received from the terminal: UTF-8 when the terminal
        /// supports it and configuration 7/64 selects it, else ISO-8859-1.
        /// </summary>
        public Encoding DeviceEncoding { get; private set; }

        /// <summary>The name of the payment application, from the health data.</summary>
        public string ApplicationName
        {
            get { return _healthStatus != null ? _healthStatus.ApplicationName : string.Empty; }
        }

        /// <summary>Whether the terminal has a signature pen, from the health data.</summary>
        public bool IsSigCapSupported
        {
            get { return _healthStatus != null && _healthStatus.PenStatus != HealthStatusResponse.PenStatusUnsupported; }
        }

        /// <summary>Whether the terminal reports a camera for barcode scanning.</summary>
        public CameraSupportStatus CameraStatus
        {
            get { return _healthStatus != null ? _healthStatus.CameraStatus : CameraSupportStatus.StatusNotSupportedByDevice; }
        }

        /// <summary>
        /// The keys injected in the terminal, by key index ('0' PIN, '1' AMEX PIN, '4' OnGuard...),
        /// from the "KSN_n" lines of the SMID status variable.
        /// </summary>
        public IReadOnlyDictionary<char, string> KeyTable
        {
            get { return _keyTable; }
        }

        /// <summary>
        /// Whether master keys 0 and 1 are both present ("KCV_M0" and "KCV_M1" in the SMID status),
        /// which Interac needs.
        /// </summary>
        public bool IsMasterKeyAvailable
        {
            get { return _isMasterKeyAvailable; }
        }

        /// <summary>
        /// The unit data of the terminal ("07."). Read from the terminal when
        /// <paramref name="refresh"/> is set or when it has not been read yet.
        /// </summary>
        public UnitDataResponse GetUnitData(bool refresh = true)
        {
            if (refresh || _unitData == null)
            {
                _unitData = _commManager.SendAndReceive<UnitDataResponse>(
                    UnitDataRequest.Serialize(DeviceEncoding), UnitDataResponse.Filter, UnitDataResponse.Parse,
                    ConfigurationTimeout);
            }
            return _unitData;
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Reads the unit data, then everything <see cref="Reload"/> reads, and starts the EMV
        /// contact suspend steps empty.
        /// </summary>
        public void Initialize()
        {
            UnitDataResponse unitData = GetUnitData(true);
            if (unitData == null)
            {
                _commManager.ThrowLastError("UnitDataRequest");
            }

            EmvContactSuspendSteps = new UppEmvTransactionStepCollection();
            Reload();
        }

        /// <summary>
        /// Reads again the health data, the configuration ids, the key table and the JSON
        /// configuration file, for instance after a file or package was written to the terminal.
        /// </summary>
        public void Reload()
        {
            _healthStatus = _commManager.SendAndReceive<HealthStatusResponse>(
                HealthStatusRequest.Serialize(DeviceEncoding, HealthStatusRequest.RequestType.Retrieve),
                HealthStatusResponse.Filter, HealthStatusResponse.Parse, ConfigurationTimeout);

            LoadConfiguration();
            UpdateDeviceEncoding();
            LoadKeyTable();
            LoadConfigurationFile();

            _defaultContactlessConfigFile = GetCachedValue(UppConfigurationIds.DefaultContactlessConfigFile);
        }

        /// <summary>
        /// Reads all known configuration ids in one "61." request; when the terminal refuses the
        /// request as a whole, each id is read on its own and ids it does not know are left out.
        /// </summary>
        private void LoadConfiguration()
        {
            _configuration.Clear();

            ConfigurationReadResponse response = ReadConfiguration(KnownConfigurationIds);
            if (response != null && response.Status == ConfigurationReadResponse.ConfigReadStatus.Success)
            {
                foreach (ConfigurationId id in response.Ids)
                    _configuration[id] = response[id];
                return;
            }

            _logger.LogMessage(MsrLogLevel.Debug1, "Reading configuration ids one at a time");
            foreach (ConfigurationId id in KnownConfigurationIds)
            {
                response = ReadConfiguration(id);
                if (response != null && response.Status == ConfigurationReadResponse.ConfigReadStatus.Success &&
                    response.TryGetConfigurationValue(id, out string value))
                {
                    _configuration[id] = value;
                }
            }
        }

        /// <summary>Reads the SMID status variable into the key table.</summary>
        private void LoadKeyTable()
        {
            _keyTable.Clear();
            _isMasterKeyAvailable = false;

            GetVariableResponse smid = GetVariable(UppVariableId.SMID);
            if (smid == null || smid.Status != GetVariableResponse.ResponseStatus.Success)
            {
                _logger.LogMessage(MsrLogLevel.Warning, "Could not read the SMID status of the device");
                return;
            }

            int masterKeys = 0;
            foreach (string entry in smid.Value.Split('\n'))
            {
                string line = entry.Trim();
                if (line.Length > 4 && line.StartsWith("KSN_", StringComparison.OrdinalIgnoreCase))
                {
                    _keyTable[line[4]] = line;
                }
                else if (line.Length > 5 && line.StartsWith("KCV_M", StringComparison.OrdinalIgnoreCase))
                {
                    int index = line[5] - '0';
                    if (index >= 0 && index <= 9)
                        masterKeys |= 1 << index;
                }
            }
            _isMasterKeyAvailable = (masterKeys & 3) == 3;
        }

        /// <summary>
        /// Reads the driver's JSON configuration file from the terminal; without one, or with one
        /// that does not parse, the defaults apply.
        /// </summary>
        private void LoadConfigurationFile()
        {
            _configurationFile = new UppConfigurationFile(UppConfigurationFile.CurrentVersion, null, null, null);

            byte[] contents = _device.ReadFile(UppConfigurationFile.DefaultFileName);
            if (contents == null || contents.Length == 0)
            {
                _logger.LogMessage(MsrLogLevel.Debug1, "No {0} on the device, using the default configuration", UppConfigurationFile.DefaultFileName);
                return;
            }

            try
            {
                _configurationFile = UppConfigurationFile.Deserialize(Encoding.UTF8.GetString(contents));
            }
            catch (Exception ex)
            {
                _logger.LogMessage(MsrLogLevel.Error, "Could not parse {0}, using the default configuration: {1}", UppConfigurationFile.DefaultFileName, ex.Message);
            }
        }

        private void UpdateDeviceEncoding()
        {
            var compatibility = new UppCompatibilityChecker(GetUnitData(false).GetUppVersion());
            DeviceEncoding = compatibility.SupportsUtf8Encoding && GetCachedValue(UppConfigurationIds.UseUtf8Encoding) == "1"
                ? Encoding.UTF8
                : Utils.UppEncoding;
        }

        /// <summary>
        /// Checks a JSON configuration file before it is written to the terminal and gives it back
        /// in the form the driver reads (UTF-8, with the current version when it names none).
        /// </summary>
        public byte[] PreprocessJsonConfig(byte[] contents)
        {
            if (contents == null)
                throw new ArgumentNullException("contents");

            UppConfigurationFile file = UppConfigurationFile.Deserialize(Encoding.UTF8.GetString(contents));
            if (file.Version == 0)
                file = new UppConfigurationFile(UppConfigurationFile.CurrentVersion, file.Audio, file.ManualEntry, file.PaymentSettings);
            return Encoding.UTF8.GetBytes(file.Serialize());
        }

        #endregion

        #region Configuration ids

        /// <summary>
        /// The value of a configuration id: the one read at initialization, else read from the
        /// terminal now; null when the terminal does not give it.
        /// </summary>
        public string GetConfigurationValue(ConfigurationId id)
        {
            if (id == null)
                throw new ArgumentNullException("id");

            if (_configuration.TryGetValue(id, out string value))
                return value;

            ConfigurationReadResponse response = ReadConfiguration(id);
            if (response == null || response.Status != ConfigurationReadResponse.ConfigReadStatus.Success ||
                !response.TryGetConfigurationValue(id, out value))
            {
                _logger.LogMessage(MsrLogLevel.Warning, "Could not read configuration {0}", id);
                return null;
            }

            _configuration[id] = value;
            return value;
        }

        /// <summary>Reads every known configuration id from the terminal.</summary>
        public ConfigurationReadResponse GetDeviceConfigurationValues()
        {
            return ReadConfiguration(KnownConfigurationIds);
        }

        /// <summary>Writes one configuration id ("60."); true when the terminal took it.</summary>
        public bool SetConfigurationValue(ConfigurationId id, string value)
        {
            if (id == null)
                throw new ArgumentNullException("id");

            var response = _commManager.SendAndReceive<ConfigurationWriteResponse>(
                ConfigurationWriteRequest.Serialize(DeviceEncoding, id, value ?? string.Empty),
                ConfigurationWriteResponse.Filter, ConfigurationWriteResponse.Parse, ConfigurationTimeout);
            if (response == null || response.Status != ConfigurationWriteResponse.WriteStatus.Success)
            {
                _logger.LogMessage(MsrLogLevel.Error, "Failed to write configuration {0}: {1}", id,
                    response != null ? response.Status : ConfigurationWriteResponse.WriteStatus.Unknown);
                return false;
            }

            OnConfigurationWritten(new[] { new ConfigurationSetting(id, value ?? string.Empty) });
            return true;
        }

        /// <summary>Writes several configuration ids in one "60."; true when the terminal took them.</summary>
        public bool SetConfigurationValues(ReadOnlyCollection<ConfigurationSetting> settings)
        {
            if (settings == null)
                throw new ArgumentNullException("settings");
            if (settings.Count == 0)
                return true;

            var response = _commManager.SendAndReceive<ConfigurationWriteResponse>(
                ConfigurationWriteRequest.Serialize(DeviceEncoding, settings),
                ConfigurationWriteResponse.Filter, ConfigurationWriteResponse.Parse, ConfigurationTimeout);
            if (response == null || response.Status != ConfigurationWriteResponse.WriteStatus.Success)
            {
                _logger.LogMessage(MsrLogLevel.Error, "Failed to write {0} configuration settings: {1}", settings.Count,
                    response != null ? response.Status : ConfigurationWriteResponse.WriteStatus.Unknown);
                return false;
            }

            OnConfigurationWritten(settings);
            return true;
        }

        private ConfigurationReadResponse ReadConfiguration(params ConfigurationId[] ids)
        {
            return _commManager.SendAndReceive<ConfigurationReadResponse>(
                ConfigurationReadRequest.Serialize(DeviceEncoding, ids),
                ConfigurationReadResponse.Filter, ConfigurationReadResponse.Parse, ConfigurationTimeout);
        }

        private void OnConfigurationWritten(IEnumerable<ConfigurationSetting> settings)
        {
            var changed = new List<string>();
            foreach (ConfigurationSetting setting in settings)
            {
                _configuration[setting.Id] = setting.ConfigValue;

                string propertyName;
                if (setting.Id.ConfigFileId == EmvAidConfigurationGroup)
                    propertyName = "EmvAidConfigurations";
                else if (!PropertyNames.TryGetValue(setting.Id, out propertyName))
                    propertyName = setting.Id.ToString();

                if (setting.Id == UppConfigurationIds.UseUtf8Encoding)
                    UpdateDeviceEncoding();

                if (!changed.Contains(propertyName))
                    changed.Add(propertyName);
            }

            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler == null)
                return;
            foreach (string propertyName in changed)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        private string GetCachedValue(ConfigurationId id)
        {
            return _configuration.TryGetValue(id, out string value) ? value : string.Empty;
        }

        private bool GetCachedBool(ConfigurationId id)
        {
            return GetCachedValue(id).Trim() == "1";
        }

        private int GetCachedInt(ConfigurationId id, int defaultValue)
        {
            return int.TryParse(GetCachedValue(id).Trim(), out int value) ? value : defaultValue;
        }

        private static ConfigurationId[] GetKnownConfigurationIds()
        {
            var ids = typeof(UppConfigurationIds)
                .GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.FieldType == typeof(ConfigurationId))
                .Select(f => (ConfigurationId)f.GetValue(null))
                .ToList();
            for (int i = 1; i <= EmvAidConfigurationCount; i++)
                ids.Add(new ConfigurationId(EmvAidConfigurationGroup, i));
            return ids.ToArray();
        }

        #endregion

        #region Variables

        /// <summary>Reads a terminal variable ("29.").</summary>
        public GetVariableResponse GetVariable(UppVariableId id)
        {
            return GetVariable((int)id);
        }

        /// <summary>Reads a terminal variable ("29.") by its number.</summary>
        public GetVariableResponse GetVariable(int id)
        {
            return _commManager.SendAndReceive<GetVariableResponse>(
                GetVariableRequest.Serialize(DeviceEncoding, id), GetVariableResponse.Filter, GetVariableResponse.Parse,
                ConfigurationTimeout);
        }

        /// <summary>
        /// Writes a terminal variable ("28."). With <paramref name="responseRequired"/> the
        /// terminal's answer is returned, else the message is only sent and null is returned.
        /// </summary>
        public SetVariableResponse SetVariable(UppVariableId id, string value, bool responseRequired = true)
        {
            byte[] request = SetVariableRequest.Serialize(DeviceEncoding, id, value ?? string.Empty, responseRequired);
            if (!responseRequired)
            {
                _commManager.SendMessage(request);
                return null;
            }

            return _commManager.SendAndReceive<SetVariableResponse>(request, SetVariableResponse.Filter,
                SetVariableResponse.Parse, ConfigurationTimeout);
        }

        /// <summary>Switches the language shown now ("1" to "3").</summary>
        public void ChangeCurrentLanguage(string languageIndex)
        {
            SetVariable(UppVariableId.CURRENT_LANGUAGE, languageIndex);
        }

        /// <summary>
        /// Switches the language the terminal returns to ("1" to "3"); the configured default in
        /// <see cref="LanguageSupport"/> stays as it is.
        /// </summary>
        public void ChangeDefaultLanguage(string languageIndex)
        {
            SetVariable(UppVariableId.DEFAULT_LANGUAGE, languageIndex);
        }

        #endregion

        #region Settings from configuration ids

        public LanguageSupport LanguageSupport
        {
            get
            {
                return new LanguageSupport(GetCachedInt(UppConfigurationIds.LanguageCount, 1),
                    GetCachedValue(UppConfigurationIds.DefaultLanguageIndex).Trim());
            }
        }

        public bool IsOnDemandModeEnabled
        {
            get { return GetCachedBool(UppConfigurationIds.OnDemandEnabled); }
        }

        public UppDisplayEnterCard DisplayEnterCard
        {
            get { return (UppDisplayEnterCard)GetCachedInt(UppConfigurationIds.DisplayEnterCard, -1); }
        }

        public UppDisplayEnterCard DisplayEnterCardForMaxBadSwipe
        {
            get { return (UppDisplayEnterCard)GetCachedInt(UppConfigurationIds.DisplayEnterCardForMaxBadSwipe, -1); }
        }

        /// <summary>Failed swipes before the card read falls back (configuration 14/1).</summary>
        public int FallbackOnBadSwipeReadAttempts
        {
            get { return GetCachedInt(UppConfigurationIds.MaxBadCardRead, 3); }
        }

        /// <summary>
        /// Whether the operation fails once the failed swipes reach the limit: so when the terminal
        /// is given no "enter card" display for that case (configuration 14/2 unset).
        /// </summary>
        public bool FailOnMaxSwipeAttempts
        {
            get { return DisplayEnterCardForMaxBadSwipe < UppDisplayEnterCard.EACH_TIME; }
        }

        /// <summary>Failed chip or contactless reads before the magstripe fallback (configuration 14/1).</summary>
        public int FallbackOnBadEmvReadLimit
        {
            get { return GetCachedInt(UppConfigurationIds.MaxBadCardRead, 3); }
        }

        /// <summary>
        /// Whether the cardholder chooses credit or debit for an EMV card: so when debit cards are
        /// enabled and debit AIDs are configured.
        /// </summary>
        public bool IsEmvCreditDebitSelectionOn
        {
            get { return IsDebitSupported && EmvDebitAidList.Any(); }
        }

        public UppEmvTransactionStepCollection ContactlessSuspendSteps
        {
            get { return new UppEmvTransactionStepCollection(GetCachedValue(UppConfigurationIds.ContactlessSuspendSteps)); }
        }

        public UppEmvTransactionStepCollection OptimizedQuickChipSuspendSteps
        {
            get { return new UppEmvTransactionStepCollection(GetCachedValue(UppConfigurationIds.OptimizedQuickChipSuspendSteps)); }
        }

        public UppEmvTransactionStepCollection OptimizedQuickChipStatusUpdateSteps
        {
            get { return new UppEmvTransactionStepCollection(GetCachedValue(UppConfigurationIds.OptimizedQuickChipStatusUpdateSteps)); }
        }

        /// <summary>
        /// The steps at which a contact EMV transaction stops for the driver; the driver builds it
        /// up at initialization.
        /// </summary>
        public UppEmvTransactionStepCollection EmvContactSuspendSteps { get; set; }

        public bool IsOptimizedQuickChipEnabled
        {
            get { return GetCachedBool(UppConfigurationIds.OptimizedQuickChipEnabled); }
        }

        public CashBackOptions CashBackOptions
        {
            get
            {
                return new CashBackOptions(GetCachedInt(UppConfigurationIds.MaxCashback, 0), new[]
                {
                    GetCachedInt(UppConfigurationIds.CashBackSoftKey01, 0),
                    GetCachedInt(UppConfigurationIds.CashBackSoftKey02, 0),
                    GetCachedInt(UppConfigurationIds.CashBackSoftKey03, 0),
                    GetCachedInt(UppConfigurationIds.CashBackSoftKey04, 0),
                }, GetCachedBool(UppConfigurationIds.CashBackHideCents));
            }
        }

        public bool IsEmvSupported
        {
            get { return GetCachedBool(UppConfigurationIds.SupportsEmv); }
        }

        public bool IsInteracEnabled
        {
            get { return GetCachedBool(UppConfigurationIds.IsInteracEnabled); }
        }

        /// <summary>Contactless is supported unless the support mode is 0 (configuration 8/1).</summary>
        public bool IsContactlessSupported
        {
            get
            {
                string mode = GetCachedValue(UppConfigurationIds.ContactlessSupportedMode).Trim();
                return mode.Length > 0 && mode != "0";
            }
        }

        public bool IsEmvAidSelectionSupported
        {
            get { return GetCachedBool(UppConfigurationIds.AllowExternaAidSelection); }
        }

        /// <summary>
        /// The AID priority list ("version:aid;aid;...", configuration 14/9) when external AID
        /// selection is on; null otherwise or when the list is malformed or empty.
        /// </summary>
        public ExternalAidSelector ExternalAidSelector
        {
            get
            {
                if (!IsEmvAidSelectionSupported)
                    return null;

                string[] parts = GetCachedValue(UppConfigurationIds.AidAutoSelectionList).Split(':');
                if (parts.Length != 2)
                    return null;

                List<string> aids = parts[1].Split(';').Where(a => a != string.Empty).ToList();
                return aids.Count > 0 ? new ExternalAidSelector(parts[0], aids) : null;
            }
        }

        public bool IsDebitSupported
        {
            get { return CardInfos.TryGetValue(UppPaymentType.DEBIT, out UppCardTypeInfo info) && info.IsEnabled; }
        }

        /// <summary>The card type settings (group 11), by payment type.</summary>
        public Dictionary<UppPaymentType, UppCardTypeInfo> CardInfos
        {
            get
            {
                var infos = new Dictionary<UppPaymentType, UppCardTypeInfo>();
                foreach (var cardInfoId in CardInfoIds)
                {
                    if (_configuration.TryGetValue(cardInfoId.Value, out string data))
                        infos[cardInfoId.Key] = new UppCardTypeInfo(cardInfoId.Key, data);
                }
                return infos;
            }
        }

        public UppEncryptionType EncryptionType
        {
            get { return (UppEncryptionType)GetCachedInt(UppConfigurationIds.EncryptionMethod, (int)UppEncryptionType.DISABLED); }
        }

        public bool IsEncryptionEnabled
        {
            get { return EncryptionType != UppEncryptionType.DISABLED; }
        }

        public BarcodeDeviceType BarcodeDeviceType
        {
            get
            {
                string value = GetCachedValue(UppConfigurationIds.BarcodeDeviceType).Trim();
                return value.Length > 0 ? (BarcodeDeviceType)value[0] : BarcodeDeviceType.None;
            }
        }

        /// <summary>The host support module (MAC calculation) named by configuration 14/8.</summary>
        public string HostSupportModule
        {
            get { return GetCachedValue(UppConfigurationIds.HostSupportClass); }
        }

        public char PinEncryptionKeyIndex
        {
            get
            {
                string value = GetCachedValue(UppConfigurationIds.PinEncryptionKeyIndex).Trim();
                return value.Length > 0 ? value[0] : '0';
            }
        }

        public int MacEncryptionKeyIndex
        {
            get { return GetCachedInt(UppConfigurationIds.MacEncryptionKeyIndex, 0); }
        }

        public AmexDirectPinSettings AmexDirectPinSettings
        {
            get { return new AmexDirectPinSettings(GetCachedValue(UppConfigurationIds.AmexDirectPinKeyMap), PinEncryptionKeyIndex); }
        }

        /// <summary>The card type map (configuration 14/4); null when none is configured.</summary>
        public RbaBinMap BinMap
        {
            get
            {
                string map = GetCachedValue(UppConfigurationIds.CardTypeMap).Trim();
                return map.Length > 0 ? new RbaBinMap(map) : null;
            }
        }

        /// <summary>The AIDs handled as debit (configuration 14/6, ';'-separated).</summary>
        public IEnumerable<string> EmvDebitAidList
        {
            get
            {
                return GetCachedValue(UppConfigurationIds.EmvDebitAidList)
                    .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(a => a.Trim())
                    .Where(a => a.Length > 0)
                    .ToList();
            }
        }

        public bool DisplayApprovedAmount
        {
            get { return GetCachedBool(UppConfigurationIds.DisplayApprovedAmountFlag); }
        }

        /// <summary>Offline advertising is on unless its mode is 0 (configuration 10/1).</summary>
        public bool OfflineAdvertisingEnabled
        {
            get
            {
                string mode = GetCachedValue(UppConfigurationIds.OfflineAdvertising).Trim();
                return mode.Length > 0 && mode != "0";
            }
        }

        /// <summary>The multi-sensory chime settings (configuration 14/13), by card brand.</summary>
        public Dictionary<CardBrand, MultiSensoryChimeConfiguration> MultiSensoryChimeConfiguration
        {
            get
            {
                string value = GetCachedValue(UppConfigurationIds.MultiSensoryChimeConfigurationSettings).Trim();
                return value.Length > 0
                    ? RbaLib.Upp.MultiSensoryChimeConfiguration.ParseConfiguration(value)
                    : new Dictionary<CardBrand, MultiSensoryChimeConfiguration>();
            }
        }

        /// <summary>The EMV AID settings (group 21), by AID.</summary>
        public Dictionary<string, EmvAidConfiguration> EmvAidConfigurations
        {
            get
            {
                var configurations = new Dictionary<string, EmvAidConfiguration>(StringComparer.OrdinalIgnoreCase);
                for (int i = 1; i <= EmvAidConfigurationCount; i++)
                {
                    EmvAidConfiguration configuration = EmvAidConfiguration.Parse(GetCachedValue(new ConfigurationId(EmvAidConfigurationGroup, i)));
                    if (configuration != null)
                        configurations[configuration.AID] = configuration;
                }
                return configurations;
            }
        }

        /// <summary>
        /// The MIFARE Classic key used for key cards (configuration 14/14, "A" or "B", optionally
        /// followed by ',' and the key); key A by default.
        /// </summary>
        public MifareClassicKeyId MifareClassicKeyId
        {
            get
            {
                string value = GetCachedValue(UppConfigurationIds.KeycardConfigurationSettings).Trim();
                return value.StartsWith("B", StringComparison.OrdinalIgnoreCase) ? MifareClassicKeyId.KeyB : MifareClassicKeyId.KeyA;
            }
        }

        /// <summary>The MIFARE Classic key of configuration 14/14; the transport key by default.</summary>
        public string MifareClassicAuthenticationKey
        {
            get
            {
                string[] parts = GetCachedValue(UppConfigurationIds.KeycardConfigurationSettings).Split(',');
                return parts.Length > 1 && parts[1].Trim().Length > 0
                    ? parts[1].Trim()
                    : AuthenticateSectorCommandRequest.KeyDefaultValue;
            }
        }

        public UppDebitCardPreference MasterCardDebitCardPreferences
        {
            get { return GetDebitCardPreference(UppConfigurationIds.MasterCardContactlessDebitCardPreferences); }
        }

        public UppDebitCardPreference VisaDebitCardPreferences
        {
            get { return GetDebitCardPreference(UppConfigurationIds.VisaContactlessDebitCardPreferences); }
        }

        public UppDebitCardPreference InteracDebitCardPreferences
        {
            get { return GetDebitCardPreference(UppConfigurationIds.InteracContactlessDebitCardPreferences); }
        }

        public UppDebitCardPreference AmexDebitCardPreferences
        {
            get { return GetDebitCardPreference(UppConfigurationIds.AmexContactlessDebitCardPreferences); }
        }

        public UppDebitCardPreference DiscoverDebitCardPreferences
        {
            get { return GetDebitCardPreference(UppConfigurationIds.DiscoverContactlessDebitCardPreferences); }
        }

        public UppDebitCardPreference UsDebitDebitCardPreferences
        {
            get { return GetDebitCardPreference(UppConfigurationIds.UsDebitContactlessDebitCardPreferences); }
        }

        public UppDebitCardPreference UnionPayDebitCardPreferences
        {
            get { return GetDebitCardPreference(UppConfigurationIds.UnionPayContactlessDebitCardPreferences); }
        }

        public UppDebitCardPreference JcbDebitCardPreferences
        {
            get { return GetDebitCardPreference(UppConfigurationIds.JcbContactlessDebitCardPreferences); }
        }

        public UppDebitCardPreference Rfu1DebitCardPreferences
        {
            get { return GetDebitCardPreference(UppConfigurationIds.Rfu1ContactlessDebitCardPreferences); }
        }

        public UppDebitCardPreference Rfu2DebitCardPreferences
        {
            get { return GetDebitCardPreference(UppConfigurationIds.Rfu2ContactlessDebitCardPreferences); }
        }

        private UppDebitCardPreference GetDebitCardPreference(ConfigurationId id)
        {
            return (UppDebitCardPreference)GetCachedInt(id, (int)UppDebitCardPreference.Unknown);
        }

        public string DefaultContactConfigFile
        {
            get { return GetCachedValue(UppConfigurationIds.DefaultContactConfigFile); }
        }

        /// <summary>The contactless EMV file configured when the configuration was read.</summary>
        public string DefaultContactlessConfigFile
        {
            get { return _defaultContactlessConfigFile; }
        }

        /// <summary>Makes <paramref name="fileName"/> the contactless EMV file of the terminal.</summary>
        public bool ChangeEmvContactlessFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return false;
            if (GetCachedValue(UppConfigurationIds.DefaultContactlessConfigFile) == fileName)
                return true;
            return SetConfigurationValue(UppConfigurationIds.DefaultContactlessConfigFile, fileName);
        }

        /// <summary>Restores the contactless EMV file configured when the configuration was read.</summary>
        public void SetEmvContactlessFileToDefault()
        {
            if (string.IsNullOrEmpty(_defaultContactlessConfigFile))
                return;
            ChangeEmvContactlessFile(_defaultContactlessConfigFile);
        }

        #endregion

        #region Settings from the JSON configuration file

        public int DefaultCurrencyExponent
        {
            get { return _configurationFile.PaymentSettings.DefaultCurrencyExponent; }
        }

        public bool EnableContactlessCashback
        {
            get { return _configurationFile.PaymentSettings.CashbackSettings.EnableContactlessCashback; }
        }

        public bool EnableSwipeCashback
        {
            get { return _configurationFile.PaymentSettings.CashbackSettings.EnableSwipeCashback; }
        }

        public Regex[] CashbackWithPurchaseDomesticAids
        {
            get { return EmvAidConfigurationUtilities.GenerateRegexFromWildcards(_configurationFile.PaymentSettings.CashbackSettings.CashbackWithPurchaseDomesticAids); }
        }

        public Regex[] CashbackWithPurchaseInternationalAids
        {
            get { return EmvAidConfigurationUtilities.GenerateRegexFromWildcards(_configurationFile.PaymentSettings.CashbackSettings.CashbackWithPurchaseInternationalAids); }
        }

        public Regex[] CashbackWithoutPurchaseDomesticAids
        {
            get { return EmvAidConfigurationUtilities.GenerateRegexFromWildcards(_configurationFile.PaymentSettings.CashbackSettings.CashbackWithoutPurchaseDomesticAids); }
        }

        public Regex[] CashbackWithoutPurchaseInternationalAids
        {
            get { return EmvAidConfigurationUtilities.GenerateRegexFromWildcards(_configurationFile.PaymentSettings.CashbackSettings.CashbackWithoutPurchaseInternationalAids); }
        }

        public string EmvContactlessZeroCvmLimitConfigFile
        {
            get { return _configurationFile.PaymentSettings.EmvConfigurationFiles.ContactlessZeroCvmLimit; }
        }

        public bool AudioCuesEnabled
        {
            get { return _configurationFile.Audio.Enabled; }
        }

        /// <summary>
        /// The audio file of a cue: the configured one, else <paramref name="defaultFileName"/>
        /// (enabled). Files named for English ("EN...") are taken in the current language's prefix
        /// when the terminal shows another language.
        /// </summary>
        public AudioCue GetAudioFileForCue(string cueId, string currentLanguage, string defaultFileName)
        {
            AudioCue cue;
            if (!_configurationFile.Audio.Cues.TryGetValue(cueId, out cue))
                cue = new AudioCue(defaultFileName, true);

            string prefix = GetLanguagePrefix(currentLanguage);
            if (prefix != null && cue.File.StartsWith("EN", StringComparison.OrdinalIgnoreCase))
                cue = new AudioCue(prefix + cue.File.Substring(2), cue.Enabled);
            return cue;
        }

        private static string GetLanguagePrefix(string languageIndex)
        {
            switch ((languageIndex ?? string.Empty).Trim())
            {
                case "2": return UppLanguageCode.ES.ToString();
                case "3": return UppLanguageCode.FR.ToString();
                default: return null;
            }
        }

        /// <summary>The CVV and expiry prompts of dynamic manual entry for a card type.</summary>
        public DynamicManualEntrySetting GetDynamicManualEntrySettingForCardType(string cardType)
        {
            DynamicManualEntryConfig config = _configurationFile.ManualEntry.DynamicManualEntry
                .FirstOrDefault(c => string.Equals(c.CardType, cardType, StringComparison.OrdinalIgnoreCase));
            return config != null
                ? new DynamicManualEntrySetting(config.CvvRequired, config.ExpirationDateRequired)
                : DynamicManualEntrySetting.Default;
        }

        #endregion
    }
}
