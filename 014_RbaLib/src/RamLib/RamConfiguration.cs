/*
 * Holds the RAM device settings as a flat string dictionary keyed "Section:Key". The constructor
 * seeds it with defaults, entries read from an INI stream overwrite it, and it is turned back into
 * INI lines for writing. Typed properties parse the stored strings on each read and fall back to
 * defaults when a key is absent or unparsable, while the language list and AID selector are cached
 * until ClearCache runs. AddOrUpdateValue trims values and sets a dirty flag only on a real
 * change, whereas loading from INI replaces values without touching that flag. WriteToDevice
 * clears the caches and then drives the device's configuration calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MsrLib;
using MsrLib.Enums;
using static RamLib.RamMsrDevice.StandardRamCommands;
using RbaLib;
using RbaLib.Ram;
using RbaLib.Utilities;

namespace RamLib
{
	/// <summary>
	/// Because it is a Dictionary, every key set by the constructor or the loader is held here,
	/// including keys that have no typed property.
	/// </summary>
	internal class RamConfiguration : Dictionary<string, String>, IRamIniFile
	{
		#region private constants

		private const string METAVERSION = "Meta:Version";
		private const string METADESCRIPTION = "Meta:Description";
		private const string METASUPPLEMENTAL = "Meta:Supplemental";
		private const string DEFAULT_LANGUAGE = "Main:DefaultLanguage";
		private const string LANGUAGE_SELECTION_ENABLED = "Main:LanguageSelectionEnabled";
		private const string SUPPORTED_LANGUAGES = "Main:SupportedLanguages";
		private const string CANCEL_PROMPTS_MANUAL = "Main:CancelPromptsForManualEntry";
		private const string BAD_READ_PROMPTS_MANUAL = "Main:BadReadsPromptForManualEntry";
		private const string DISABLE_CVV_FOR_MANUAL_ENTRY = "Main:DisableCVVforManualEntry";
		private const string CONFIRM_AMOUNT = "Main:ConfirmAmount";
		private const string AID_AUTO_SELECT = "Main:AidAutoSelect";
		private const string AID_PRIORITY_LIST = "Main:AidPriorityList";
		private const string DISPLAY_MODE = "Display:Mode";
		private const string REJECT_SERVICE_CODES = "Main:RejectServiceCodes";
		private const string BINMAP_BRANDS = "BinMap:Brands";
		private const string SCANNER_ENABLED = "Scanner:Enabled";
		private const string SCANNER_SYMBOLOGY = "Scanner:Symbology";
		private const string SCANNER_TIMEOUT = "Scanner:Timeout";
		private const string SCANNER_LEDON = "Scanner:LedOn";
		private const string CRYPTO_PELLAREN_KEY_INDEX = "Cryptography:FpKeyIndex";
		private const Int16 DEFAULT_PELLAREN_KEY_INDEX = 4;
		private const string ONLINE_PIN_KEY_INDEX = "EMV:DefaultOnlinePinKeyIndex";
		private const UInt16 DEFAULT_ONLINE_PIN_KEY_INDEX = 0x0001;
		private const int DEFAULT_SCANNER_TIMEOUT = 30000;
		private const string DEFAULT_CONTACTLESS_PROCESSING_OPTIONS_BYTE1 = "01000111";
		private const string DEFAULT_CONTACTLESS_PROCESSING_OPTIONS_BYTE2 = "10011100";
		private const Int16 DEFAULT_CONTACTLESS_PROCESSING_OUTCOME_DISPLAY_TIME = 2000;

		private const string CONTACTLESS_PROCESSING_OPTIONS_BYTE1 = "ContactlessOptions:Byte1";
		private const string CONTACTLESS_PROCESSING_OPTIONS_BYTE2 = "ContactlessOptions:Byte2";
		private const string CONTACTLESS_PROCESSING_OUTCOME_DISPLAY_TIME = "ContactlessOptions:OutcomeDisplayTime";
		private const string EMV_REFUND_GENERATE_AC_CONTROL = "EMV:RefundGenerateAcControl";
		private const UInt16 DEFAULT_EMV_REFUND_GENERATE_AC_CONTROL = 0x0002;
		private const string MERCHANT_CHOIDE_ROUTING_BIN_INDEXES = "MerchantChoiceRouting:BinIndexes";
		private const string MERCHANT_CHOIDE_ROUTING_ENABLED = "MerchantChoiceRouting:Enabled";
		private const string EMV_GENERATE_AC_CONTROL = "EMV:GenerateAcControl";
		private const ushort DEFAULT_EMV_GENERATE_AC_CONTROL = 0x0001;
		#endregion

		public string FileName { get { return "RAMCONFIG.INI"; } }
		public string[] FileLines()
		{
			// Passes the dictionary itself to the helper rather than a selection of keys.
			return RamIniConfigHelpers.ConvertDictionaryToIniLines(this);
		}

		#region public/private vars

		/// <summary>
		/// Set by AddOrUpdateValue when a value is added or actually changes; the constructor seeds
		/// through that method, so a fresh instance already starts dirty.
		/// </summary>
		private bool _isDirty;
		internal bool IsDirty
		{
			get { return _isDirty; }
			set { _isDirty = value; }
		}

		/// <summary>
		/// Session override for the display language; while it is null, OverrideLanguage reports
		/// DefaultLanguage.
		/// </summary>
		private string _overrideLanguage;
		/// <summary>
		/// Split lazily from SUPPORTED_LANGUAGES and kept until ClearCache, so later changes to
		/// that key are not seen before then.
		/// </summary>
		private string[] _supportedLanguages;

		/// <summary>
		/// Collects one message for each INI entry that threw in ProcessIniEntry; nothing here
		/// empties it, so repeated loads accumulate messages.
		/// </summary>
		public IList<string> LoadErrors { get; } = new List<string>();

		#endregion

		/// <summary>
		/// Seeds the keys that some getters index directly with this[...], such as DefaultLanguage,
		/// MetaVersion, the contactless bytes and RejectServiceCodes, so they never miss. A later
		/// Load overwrites them entry by entry. Object values are stored through ToString, so true
		/// becomes "True", which Boolean.TryParse reads back.
		/// </summary>
		public RamConfiguration()
		{
			AddOrUpdateValue(METADESCRIPTION, "Pellaren RAM config 2019-01-22");
			AddOrUpdateValue(METAVERSION, "1");
			AddOrUpdateValue(METASUPPLEMENTAL, false);
			AddOrUpdateValue(DEFAULT_LANGUAGE, "en");
			AddOrUpdateValue(SUPPORTED_LANGUAGES, "en");
			AddOrUpdateValue(CANCEL_PROMPTS_MANUAL, false);
			AddOrUpdateValue(BAD_READ_PROMPTS_MANUAL, false);
			AddOrUpdateValue(DISABLE_CVV_FOR_MANUAL_ENTRY, false);
			AddOrUpdateValue(CONFIRM_AMOUNT, false);
			AddOrUpdateValue(AID_AUTO_SELECT, false);
			AddOrUpdateValue(REJECT_SERVICE_CODES, "57");
			AddOrUpdateValue(LANGUAGE_SELECTION_ENABLED, true);
			AddOrUpdateValue(CONTACTLESS_PROCESSING_OPTIONS_BYTE1, DEFAULT_CONTACTLESS_PROCESSING_OPTIONS_BYTE1);
			AddOrUpdateValue(CONTACTLESS_PROCESSING_OPTIONS_BYTE2, DEFAULT_CONTACTLESS_PROCESSING_OPTIONS_BYTE2);
			AddOrUpdateValue(CONTACTLESS_PROCESSING_OUTCOME_DISPLAY_TIME, DEFAULT_CONTACTLESS_PROCESSING_OUTCOME_DISPLAY_TIME);
			// Stored as uppercase hex so that ScannerSymbologies can parse it back with base 16.
			AddOrUpdateValue(SCANNER_SYMBOLOGY, ReadBarcodeCommand.BarCodeTypes.Default.ToString("X"));
			AddOrUpdateValue(SCANNER_TIMEOUT, DEFAULT_SCANNER_TIMEOUT);
			AddOrUpdateValue(SCANNER_LEDON, true);
			AddOrUpdateValue(SCANNER_ENABLED, false);
			AddOrUpdateValue(CRYPTO_PELLAREN_KEY_INDEX, DEFAULT_PELLAREN_KEY_INDEX);

		}

		#region public getter methods

		public bool Supplemental { get { return GetBooleanValue(METASUPPLEMENTAL, false); } }
		internal string MetaVersion { get { return this[METAVERSION]; } }
		internal string MetaDescription { get { return this[METADESCRIPTION]; } }
		internal bool CancelPromptsForManualEntry { get { return GetBooleanValue(CANCEL_PROMPTS_MANUAL, false); } }
		internal bool DisableCVVforManualEntry { get { return GetBooleanValue(DISABLE_CVV_FOR_MANUAL_ENTRY, false); } }
		internal bool ConfirmAmount { get { return GetBooleanValue(CONFIRM_AMOUNT, false); } }
		internal bool BadReadsPromptForManualEntry { get { return GetBooleanValue(BAD_READ_PROMPTS_MANUAL, false); } }
		internal string DefaultLanguage { get { return this[DEFAULT_LANGUAGE]; } }
		internal bool LanguageSelectionEnabled { get { return GetBooleanValue(LANGUAGE_SELECTION_ENABLED, true); } }
		internal string OverrideLanguage
		{
			get { return _overrideLanguage ?? DefaultLanguage; }
			set { _overrideLanguage = value; }
		}
		internal string[] SupportedLanguages
		{
			get
			{
				if (_supportedLanguages == null)
				{
					// Splits on a comma without trimming, so "en, fr" yields "en" and " fr", and
					// an empty value yields one empty string.
					_supportedLanguages = this[SUPPORTED_LANGUAGES].Split(new[]{","[0]});
				}
				return _supportedLanguages;
			}
		}
		internal bool AidAutoSelectOn { get { return GetBooleanValue(AID_AUTO_SELECT, false); } }

		internal byte ContactlessProcessingOptionsByte1
		{
			get
			{
				var str = this[CONTACTLESS_PROCESSING_OPTIONS_BYTE1];
				// The key itself must exist, which the constructor ensures. An empty value, such
				// as an INI line with nothing after the equals sign, falls back to the default
				// pattern. The text is read as base 2, so "00000101" gives 5.
				if (!string.IsNullOrEmpty(str))
					return (byte)Convert.ToInt16(str, 2);

			    return (byte) Convert.ToInt16(DEFAULT_CONTACTLESS_PROCESSING_OPTIONS_BYTE1, 2);
			}
		}

		internal byte ContactlessProcessingOptionsByte2
		{
			get
			{
				var str = this[CONTACTLESS_PROCESSING_OPTIONS_BYTE2];
                if (!string.IsNullOrEmpty(str))
                    return (byte) Convert.ToInt16(str, 2);

                return (byte)Convert.ToInt16(DEFAULT_CONTACTLESS_PROCESSING_OPTIONS_BYTE2, 2);
            }
		}

		internal Int16 ContactlessProcessingOutcomeDisplayTime
		{
			get
			{
				Int16 time = DEFAULT_CONTACTLESS_PROCESSING_OUTCOME_DISPLAY_TIME;
				// TryParse overwrites time even on failure, so the ternary, not the initializer,
				// supplies the default; "abc" or a value above 32767 returns it.
				return Int16.TryParse(this[CONTACTLESS_PROCESSING_OUTCOME_DISPLAY_TIME], out time) ? time : DEFAULT_CONTACTLESS_PROCESSING_OUTCOME_DISPLAY_TIME;
			}
		}

		private string AidPriorities
		{
			get
			{
				// Use the settings' AID priority list.
				return ContainsKey(AID_PRIORITY_LIST) ? this[AID_PRIORITY_LIST] : string.Empty;
			}
		}

		public ReadBarcodeCommand.BarCodeTypes ScannerSymbologies
		{
			get
			{
				// Use the settings' Scanner Symbologies
				if (ContainsKey(SCANNER_SYMBOLOGY))
				{
					// Read as hex to match how the constructor stores it; a number that is not a
					// defined BarCodeTypes member falls through to Default.
					int symId = Convert.ToInt32(this[SCANNER_SYMBOLOGY], 16);
					if (Enum.IsDefined(typeof (ReadBarcodeCommand.BarCodeTypes), symId))
						return (ReadBarcodeCommand.BarCodeTypes) symId;
				}
				return ReadBarcodeCommand.BarCodeTypes.Default;
			}
		}

		public int ScannerTimeout
		{
			get
			{
				// Use the settings' Scanner timeout.
				int timeout;
				// Returns the default both when the key is missing and when its value is not an
				// integer.
				return ContainsKey(SCANNER_TIMEOUT) && int.TryParse(this[SCANNER_TIMEOUT], out timeout) ? timeout : DEFAULT_SCANNER_TIMEOUT;
			}
		}

		public bool ScannerLedOn
		{
			get { return GetBooleanValue(SCANNER_LEDON, true); }
		}

		public bool ScannerEnabled
		{
			get { return GetBooleanValue(SCANNER_ENABLED, false); }
		}

		private ExternalAidSelector _externalAidSelector;
		/// <summary>
		/// Built once from the comma-split priority list and reused until ClearCache; a missing or
		/// empty list gives an array holding a single empty string.
		/// </summary>
		internal ExternalAidSelector ExternalAidSelector
		{
			get
			{
				// Use the settings' AID priority list.
				return _externalAidSelector ?? (_externalAidSelector = new ExternalAidSelector("1", AidPriorities.Split(new[] {","[0]})));
			}
		}

		/// <summary>
		/// Guards one-time population of the shared BinMap from BINMAP_BRANDS; the flag is read and
		/// set only under _brandBinMapLock.
		/// </summary>
		private bool _brandBinMapInitialized = false;
		private object _brandBinMapLock = new object();

		/// <summary>
		/// Builds the map on first call and looks up the brand under the same lock, so a lookup
		/// made through this method never sees a half-built map.
		/// </summary>
		internal CardBrand GetBinMapCardBrand(string maskedPan)
		{
			lock (_brandBinMapLock)
			{
				if (!_brandBinMapInitialized)
					InitializeBrandBinMap();

				return BinMap.GetBrand(maskedPan);
			}
		}

		private void InitializeBrandBinMap()
		{
			// Taking the lock again while GetBinMapCardBrand already holds it is allowed, because
			// a C# lock is reentrant for the same thread.
			lock (_brandBinMapLock)
			{
				// Set before parsing, so a missing, empty or partly malformed map is not parsed
				// again on later calls.
				_brandBinMapInitialized = true;
				if (ContainsKey(BINMAP_BRANDS))
				{
					string mapString = this[BINMAP_BRANDS];
					if (string.IsNullOrEmpty(mapString))
						return;

					// Existing mappings are dropped only when a non-empty map string is present;
					// otherwise BinMap keeps whatever it held.
					BinMap.ClearBinMap();

					// e.g. 51-55-MASTERCARD|3400-3499-AMEX|2349175-2349375-35
					//                                   000000000011111111112222222222333333
					//                         0123456789012345678901234567890123456789012345
					foreach (string entry in mapString.Split(new []{'|'}, StringSplitOptions.RemoveEmptyEntries))
					{
						// Empty pieces are removed, so "3400-3499-X" and "3400--3499-X" both give
						// three parts and AddBrand("3400", "3499", "X"). An entry with two or four
						// parts is skipped silently.
						var parts = entry.Split(new []{'-'}, StringSplitOptions.RemoveEmptyEntries);
						if (parts.Length == 3)
						{
							BinMap.AddBrand(parts[0], parts[1], parts[2]);
						}
					}
				}
			}
		}

		internal byte? DisplayMode
		{
			// Null when the key is missing or its value is not a byte from 0 to 255; WriteToDevice
			// sends a display command only for a non-null value.
			get { return ContainsKey(DISPLAY_MODE) && Byte.TryParse(this[DISPLAY_MODE], out byte mode) ? mode : default(byte?); }
		}

		public bool PellaRenKeyIndexVerified { get; set; }
		
		internal Int16 PellaRenKeyIndex
		{
			get
			{
				Int16 keyIndex;
				// A missing key, non-numeric text or a value outside the Int16 range all yield the
				// default index; the getters below follow the same pattern for UInt16.
				return ContainsKey(CRYPTO_PELLAREN_KEY_INDEX) && Int16.TryParse(this[CRYPTO_PELLAREN_KEY_INDEX], out keyIndex) ? keyIndex : DEFAULT_PELLAREN_KEY_INDEX;
			}
		}

		internal UInt16 DefaultOnlinePinKeyIndex
		{
			get
			{
				UInt16 keyIndex;
				return ContainsKey(ONLINE_PIN_KEY_INDEX) && UInt16.TryParse(this[ONLINE_PIN_KEY_INDEX], out keyIndex) ? keyIndex : DEFAULT_ONLINE_PIN_KEY_INDEX;
			}
		}

		internal UInt16 RefundGenerateAcContol
		{
			get
			{
				UInt16 res;
				return ContainsKey(EMV_REFUND_GENERATE_AC_CONTROL) && UInt16.TryParse(this[EMV_REFUND_GENERATE_AC_CONTROL], out res) ? res : DEFAULT_EMV_REFUND_GENERATE_AC_CONTROL;
			}
		}

		internal UInt16 GenerateAcControl
		{
			get
			{
				UInt16 res;
				return ContainsKey(EMV_GENERATE_AC_CONTROL) && UInt16.TryParse(this[EMV_GENERATE_AC_CONTROL], out res) ? res : DEFAULT_EMV_GENERATE_AC_CONTROL;
			}
		}

		internal Int16 RejectServiceCodes
		{
			// Indexes directly and relies on the constructor's seeded key; it uses 39 whenever the
			// stored text is not an Int16.
			get { return Int16.TryParse(this[REJECT_SERVICE_CODES], out Int16 numCodes) ? numCodes : (Int16)39; }
		}

		internal string[] MerchantChoiceRoutingBinIndexes
		{
			get
			{
				// An absent or empty value gives an empty array rather than one empty string,
				// unlike SupportedLanguages.
				if(ContainsKey(MERCHANT_CHOIDE_ROUTING_BIN_INDEXES) && !string.IsNullOrEmpty(this[MERCHANT_CHOIDE_ROUTING_BIN_INDEXES]))
				return this[MERCHANT_CHOIDE_ROUTING_BIN_INDEXES].Split(new[] { "," [0]});

				return new string[0];
			}
		}
		internal bool MerchantChoiceRoutingEnabled
		{
			get { return GetBooleanValue(MERCHANT_CHOIDE_ROUTING_ENABLED, false); }
		}
		#endregion

		#region misc private

		private bool GetBooleanValue(string key, bool defaultValue)
		{
			bool res = defaultValue;
			// Returns res when the key is absent, where it still holds defaultValue, or when the
			// value parses. A present but unparsable value such as "yes" gives defaultValue,
			// because TryParse has set res to false.
			return ContainsKey(key) && !Boolean.TryParse(this[key], out res) ? defaultValue : res;
		}

		internal void ClearCache()
		{
			// Drops only the cached derived values; the dictionary contents and the BinMap flag
			// are left as they are.
			_externalAidSelector = null;
			_supportedLanguages = null;
			PellaRenKeyIndexVerified = false;
		}

		internal void AddOrUpdateValue(string key, object value)
		{
			AddOrUpdateValue(key, value.ToString());
		}

		internal void AddOrUpdateValue(string key, string value)
		{
			// Trimming first means " 30000 " and "30000" compare equal, so setting the same value
			// again does not mark the configuration dirty.
			value = value.Trim();
			if (this.ContainsKey(key))
			{
				if (this[key] != value)
				{
					this[key] = value;
					_isDirty = true;
				}
			}
			else
			{
				this.Add(key, value);
				_isDirty = true;
			}
		}

		#endregion

		#region IRamIniFile implementation

		public void Load(TextReader textReader)
		{
			// Each parsed entry goes to ProcessIniEntry, so a later entry with the same key
			// overwrites an earlier one.
			IniFileParser.Parse(textReader, ProcessIniEntry);
		}

		public void ProcessIniEntry(IniFileEntry entry)
		{
			try
			{
				// Only want to process the entries
				if (entry.EntryType != IniEntryType.Entry)
					return;

				// Construct the entry key
				string entryKey = $"{entry.SectionName}:{entry.Key}";
				// A section class, when present, becomes a prefix: entry Timeout in section
				// Scanner with class X becomes "X:Scanner:Timeout", which none of the typed
				// getters read.
				if (!string.IsNullOrEmpty(entry.SectionClass))
					entryKey = $"{entry.SectionClass}:{entryKey}";

				// Loaded values are stored untrimmed and without setting IsDirty.
				if (ContainsKey(entryKey))
					this[entryKey] = entry.Value;
				else
					Add(entryKey, entry.Value);

			}
			catch (Exception ex)
			{
				var error = "Error at line " + entry.LineNumber;
				if (entry.EntryType == IniEntryType.Entry && !string.IsNullOrEmpty(entry.Key))
					error += "(" + entry.Key + ")";
				error += ": " + ex.Message;
				LoadErrors.Add(error);
			}
		}

		public bool HasEntries()
		{
			return this.Count > 0;
		}

		public void WriteToDevice(IRamConfigurationManager device)
		{
			// Caches go first, so cached values are rebuilt from the current dictionary on their
			// next use; this also resets PellaRenKeyIndexVerified.
			ClearCache();
			device.SetExtendedUIOptions();
			device.SetAidAutoSelectMode();
			device.SetContactlessOptions();

			// The DisplayMode getter is evaluated twice, and both reads parse the same stored
			// value.
			if (DisplayMode != null)
                device.SendMessageWaitReply(new DisplayControlCommand(DisplayControlCommand.DisplayControlOption.InitializationBehavior, new byte[] { (byte)DisplayMode}));
		}

		#endregion
	}
}
