/*
 * Turns EMV terminal configuration, taken either from INI key/value data or from a legacy binary
 * AID file on the device, into per-AID chip data, and manages files on the device through
 * request/reply messages. LoadAidData_Ini loads the INI data and falls back to LoadLegacyAidData
 * when it can't. Both paths fill _emvEnabled, _aidData and _terminalDefaults and then call
 * WriteDolData, which pushes five DOL lists to the device. ReadFile and WriteFile switch to
 * block-by-block transfers when a file doesn't fit in one message. The synchronous helpers at the
 * end seize the dispatch thread and install a predicate that matches incoming replies to the
 * waiting request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Threading;
using MsrLib;
using MsrLib.Logging;
using RamLib;
using RbaLib;
using RbaLib.Ram;
using LorroTra;
using RamUtil = RamLib.RamUtil;
using static RamLib.RamUtil;

namespace RamLib
{
    partial class RamMsrDevice : MsrDeviceDriverBase, IRamDeviceFileManager, IRamConfigurationManager
    {
        #region AID Configuration

        /// <summary>
        /// Builds one AidData from the tags grouped under a terminal name. Each value is looked up
        /// through an array of dictionaries ordered most specific first. contactData holds the
        /// AID's contact tags and then the terminal defaults. contactlessData adds the contactless
        /// tags in front of those two. A contactless value can therefore come from the contact
        /// section or the defaults when the contactless section doesn't set it.
        /// </summary>
        public AidData ParseAid(AidTagData aidData, Dictionary<string, string> terminalDefaults)
        {
            Dictionary<string, string>[] contactData = new[] {aidData.ContactTags, terminalDefaults};
            Dictionary<string, string>[] contactlessData = new[] {aidData.ContactlessTags, aidData.ContactTags, terminalDefaults};

            AidData result = new AidData();

            result.Aid = aidData.Aid;
            // The minimum version is optional. LowestApplicationVersion stays unset when no source
            // supplies it, but TerminalApplicationVersion is always converted.
            string appVersion = RamUtil.FindRbaTagData("RamSpecific.MinimumAppVersion", contactData);

            if (!String.IsNullOrEmpty(appVersion))
                result.LowestApplicationVersion = RamUtil.StringToByteArray(appVersion);
            result.TerminalApplicationVersion = RamUtil.StringToByteArray(RamUtil.FindRbaTagData("0x9F09", contactData));


            string appVersionCless = RamUtil.FindRbaTagData("RamSpecific.MinimumAppVersion", contactlessData);

            if (!String.IsNullOrEmpty(appVersionCless))
                result.LowestApplicationVersionCless = RamUtil.StringToByteArray(appVersionCless);

            string termAppVersionCless = RamUtil.FindRbaTagData("0x9F09", contactlessData);
            result.TerminalApplicationVersionCless = RamUtil.StringToByteArray(termAppVersionCless);
            // aidData.Priority is produced by the string ParseAid overload with
            // BitConverter.ToString, for example "03" for the third terminal name. Only the first
            // converted byte is kept.
            result.Priority = RamUtil.StringToByteArray(aidData.Priority)[0];


            result.SelectionData = new List<ChipDataElement>();
            // The capacity of 16 matches the 16 dynamic reader limit keys read further down.
            result.DynamicReaderLimits = new List<ChipDataElement>(16);
            List<ChipDataElement> chipData = new List<ChipDataElement>();

            // SelectionData is the list that LoadAidDataFromEmvConfigFile stores in _aidData for
            // each AID. It is filled only from contactData, whatever the contactless section
            // holds.
            RamUtil.AddDataTag(result.SelectionData, (int) EmvTag.TerminalCapabilities, RamUtil.FindRbaTagData("0x9F33", contactData));

            RamUtil.AddDataTag(result.SelectionData, (int) EmvTag.MERCHANT_RISK_MANAGEMENT_HARD_OFFLINE_CCL, RamUtil.FindRbaTagData("0x9F8128", contactData));

            RamUtil.AddDataTag(result.SelectionData, (int) EmvTag.MERCHANT_RISK_MANAGEMENT_MANUAL_CASH_CCL, RamUtil.FindRbaTagData("0x9F8129", contactData));

            RamUtil.AddDataTag(result.SelectionData, (int) EmvTag.MERCHANT_RISK_MANAGEMENT_MESSAGE_HOLD_CTL_CCL, RamUtil.FindRbaTagData("0x9F812A", contactData));

            // When SupportsContactTlvData is false, chipData stays empty and ContactTagData is
            // still built from it below.
            if (result.SupportsContactTlvData)
            {
                RamUtil.AddDataTag(chipData, (int) EmvTag.TerminalCapabilities, RamUtil.FindRbaTagData("0x9F33", contactData));
                RamUtil.AddDataTag(chipData, (int) EmvTag.TCC, RamUtil.FindRbaTagData("0x9F35", contactData));
                RamUtil.AddDataTag(chipData, (int) EmvTag.AdditionalTerminalCapabilities, RamUtil.FindRbaTagData("0x9F40", contactData));
                RamUtil.AddDataTag(chipData, (int) EmvTag.MERCHANT_RISK_MANAGEMENT_HARD_OFFLINE_CCL, RamUtil.FindRbaTagData("0x9F8128", contactData));
                RamUtil.AddDataTag(chipData, (int) EmvTag.MERCHANT_RISK_MANAGEMENT_MANUAL_CASH_CCL, RamUtil.FindRbaTagData("0x9F8129", contactData));
                RamUtil.AddDataTag(chipData, (int) EmvTag.MERCHANT_RISK_MANAGEMENT_MESSAGE_HOLD_CTL_CCL, RamUtil.FindRbaTagData("0x9F812A", contactData));
                RamUtil.AddDataTag(chipData, (int) EmvTag.MerchantCustomData, RamUtil.FindRbaTagData("0x9F1B", contactData));
                RamUtil.AddDataTag(chipData, (int) EmvTag.TerminalTransactionQualifiers, RamUtil.FindRbaTagData("0x9F66", contactData));
            }

            RamUtil.AddDataTag(result.SelectionData, (int) EmvTag.TerminalCountryCode, RamUtil.FindRbaTagData("0x9F1A", contactData));

            // In SelectionData this tag goes through AddNumericTag with a length argument of 4.
            // The contact chipData block adds the same source key through AddDataTag instead.
            RamUtil.AddNumericTag(result.SelectionData, (int) EmvTag.MerchantCustomData, RamUtil.FindRbaTagData("0x9F1B", contactData), 4);

            RamUtil.AddDataTag(result.SelectionData, (int) EmvTag.ReaderCvmRequiredLimit, RamUtil.FindRbaTagData("0x9F812B", contactData));

            RamUtil.AddDataTag(result.SelectionData, (int) EmvTag.ReaderContactlessFLoorLimit, RamUtil.FindRbaTagData("0x9F8127", contactData));

            RamUtil.AddDataTag(result.SelectionData, (int) EmvTag.ReaderContactlessTransactionLimit, RamUtil.FindRbaTagData("0x9F8126", contactData));

            RamUtil.AddDataTag(result.SelectionData, (int) EmvTag.Authorization_Response_Code, RamUtil.FindRbaTagData("0x9F8124", contactData));
            RamUtil.AddDataTag(result.SelectionData, (int) EmvTag.Issuer_Authentication_Data, RamUtil.FindRbaTagData("0x9F8125", contactData));

            // The whole contactless block runs only when the AID has at least one contactless tag.
            // Otherwise ContactlessTagData, the limits, ContactlessTerminalCapabilities and
            // TerminalTransactionQualifiers keep their default values. This guard also protects
            // the direct ContactlessTags indexing done near the end of the block.
            if (aidData.ContactlessTags != null && aidData.ContactlessTags.Count > 0)
            {
                List<ChipDataElement> clessChipData = new List<ChipDataElement>();

                RamUtil.AddDataTag(clessChipData, (int) EmvTag.AdditionalTerminalCapabilities, RamUtil.FindRbaTagData("0x9F40", contactlessData));

                RamUtil.AddDataTag(clessChipData, (int) EmvTag.ReaderCvmRequiredLimit, RamUtil.FindRbaTagData("0x9F812B", contactlessData));

                RamUtil.AddDataTag(clessChipData, (int) EmvTag.ReaderContactlessFLoorLimit, RamUtil.FindRbaTagData("0x9F8127", contactlessData));

                RamUtil.AddDataTag(clessChipData, (int) EmvTag.ReaderContactlessTransactionLimit, RamUtil.FindRbaTagData("0x9F8126", contactlessData));

                // The contactless CCL values come from different source keys (0x9F9187xx) than the
                // contact ones (0x9F8128 to 0x9F812A), although they are stored under the same
                // EmvTag values.
                RamUtil.AddDataTag(clessChipData, (int) EmvTag.MERCHANT_RISK_MANAGEMENT_HARD_OFFLINE_CCL, RamUtil.FindRbaTagData("0x9F918709", contactlessData));
                RamUtil.AddDataTag(clessChipData, (int) EmvTag.MERCHANT_RISK_MANAGEMENT_MANUAL_CASH_CCL, RamUtil.FindRbaTagData("0x9F91870A", contactlessData));
                RamUtil.AddDataTag(clessChipData, (int) EmvTag.MERCHANT_RISK_MANAGEMENT_MESSAGE_HOLD_CTL_CCL, RamUtil.FindRbaTagData("0x9F91870B", contactlessData));

                RamUtil.AddDataTag(clessChipData, (int) EmvTag.MAGSTRIPE_APP_VERSION, RamUtil.FindRbaTagData("0x9F1D", contactlessData));

                RamUtil.AddDataTag(clessChipData, (int) EmvTag.MOBILE_SUPPORT_INDICATOR_CCL, RamUtil.FindRbaTagData("0x9F6D", contactlessData));

                RamUtil.AddDataTag(clessChipData, (int) EmvTag.MOBILE_SUPPORT_INDICATOR_CVM, RamUtil.FindRbaTagData("0x9F6E", contactlessData));

                RamUtil.AddDataTag(clessChipData, (int) EmvTag.TCC, RamUtil.FindRbaTagData("0x9F35", contactlessData));

                RamUtil.AddDataTag(clessChipData, (int) EmvTag.AmexAuthenticationFlags, RamUtil.FindRbaTagData("0x9F918525", contactlessData));
                RamUtil.AddDataTag(clessChipData, (int) EmvTag.AmexCapabilities, RamUtil.FindRbaTagData("0x9F918526", contactlessData));
                RamUtil.AddDataTag(clessChipData, (int) EmvTag.AmexCvmThreshold, RamUtil.FindRbaTagData("0x9F918527", contactlessData));
                RamUtil.AddDataTag(clessChipData, (int) EmvTag.AmexEnhancedContactlessCvm, RamUtil.FindRbaTagData("0x9F918528", contactlessData));
                // This per-transaction limit is the only tag here added through
                // AddReversedDataTag. Every neighbouring tag uses AddDataTag.
                RamUtil.AddReversedDataTag(clessChipData, (int) EmvTag.AmexTerminalPerTransactionLimit, RamUtil.FindRbaTagData("0x9F91851D", contactlessData));
                RamUtil.AddDataTag(clessChipData, (int) EmvTag.AmexTornTransactionLog, RamUtil.FindRbaTagData("0x9F918565", contactlessData));
                RamUtil.AddDataTag(clessChipData, (int) EmvTag.AmexTransactionLog, RamUtil.FindRbaTagData("0x9F918561", contactlessData));

                RamUtil.AddDataTag(clessChipData, (int) EmvTag.BASE_CHECKSUM, RamUtil.FindRbaTagData("0x9F918502", contactlessData));

                if (result.IsJcb)
                {
                    RamUtil.AddDataTag(clessChipData, (int) EmvTag.DS_SUMMARY1, RamUtil.FindRbaTagData("0xDF8420", contactlessData));
                    RamUtil.AddDataTag(clessChipData, (int) EmvTag.DS_SUMMARY2, RamUtil.FindRbaTagData("0xDF8421", contactlessData));
                    RamUtil.AddDataTag(clessChipData, (int) EmvTag.DS_SUMMARY3, RamUtil.FindRbaTagData("0xDF8422", contactlessData));
                    RamUtil.AddDataTag(clessChipData, (int) EmvTag.DS_SUMMARY4, RamUtil.FindRbaTagData("0xDF8423", contactlessData));
                    RamUtil.AddDataTag(clessChipData, (int) EmvTag.POS_CARD_ID_DISPLAYED, RamUtil.FindRbaTagData("0x9F01", contactlessData));
                    RamUtil.AddDataTag(clessChipData, (int) EmvTag.CardDataInputCapability, RamUtil.FindRbaTagData("0x9F4E", contactlessData));
                }
                // TerminalTransactionQualifiers is added to contactless data only for these two
                // AID families. For the others, TTQ is kept only in the
                // TerminalTransactionQualifiers property set below.
                if (result.IsChinaUnionPay || result.IsEftPosAid)
                {
                    RamUtil.AddDataTag(clessChipData, (int) EmvTag.TerminalTransactionQualifiers, RamUtil.FindRbaTagData("0x9F66", contactlessData));
                }

                if (result.IsEftPosAid)
                {
                    // TermCapsNoCvm is looked up in the contactless tags alone, with no fallback
                    // to the contact tags or the defaults. A missing value is therefore passed on
                    // as not found.
                    RamUtil.AddDataTag(clessChipData, (int) EmvTag.TerminalCapabilities,
                        RamUtil.FindRbaTagData("RamSpecific.TermCapsNoCvm", new[] {
                            aidData.ContactlessTags
                        }));
                }

                // The Merchant Choice Routing tags are emitted only when the device compatibility
                // flags allow them, whatever the configuration contains.
                if (_compatability.SupportsMerchantChoiceRouting)
                {
                    //Merchant Choice Routing
                    //Default Action Code
                    RamUtil.AddDataTag(clessChipData, (int) EmvTag.MCRDefaultActionCode, RamUtil.FindRbaTagData("0xDFFF0E", contactlessData));

                    //Supported Transaction Cards Indicator
                    RamUtil.AddDataTag(clessChipData, (int) EmvTag.SupportedTransactionCardsIndicator, RamUtil.FindRbaTagData("0xDFFF0B", contactlessData));

                    //Kernel IDs
                    RamUtil.AddDataTag(clessChipData, (int) EmvTag.MerchantSupportedKernelIdentifiers1, RamUtil.FindRbaTagData("0xDFFF0C", contactlessData));
                    RamUtil.AddDataTag(clessChipData, (int) EmvTag.MerchantSupportedKernelIdentifiers2, RamUtil.FindRbaTagData("0xDFFF0D", contactlessData));

                    // TOS ID List
                    string tosIdList = RamUtil.FindRbaTagData("0xDFFF0F", contactlessData);
                    if (tosIdList != null)
                    {
                        // The TOS ID list holds several IDs separated by NUL characters. Each
                        // non-empty ID becomes its own TOSIdList element: "A\0B\0" yields two
                        // elements, "A" and "B", and the empty tail is dropped.
                        foreach (string tosId in tosIdList.Split(new char[] {'\0'}, StringSplitOptions.RemoveEmptyEntries))
                            RamUtil.AddDataTag(clessChipData, (int) EmvTag.TOSIdList, tosId);
                    }
                }

                // Dynamic reader limit sets are read only for Amex or Visa AIDs whose
                // compatibility flag is on. In every other case DynamicReaderLimits stays an empty
                // list.
                if ((result.IsAmex && _compatability.SupportsAmExDrlSets) || (result.IsVisa && _compatability.SupportsVisaDrlSets))
                {
                    for (int i = 0; i < 16; ++i)
                    {
                        // The index is padded in decimal, not hex. i = 10 looks up "0x9F6B10"
                        // rather than "0x9F6B0A". Keys 0x9F6B00 to 0x9F6B15 are tried, and missing
                        // ones are skipped.
                        string dynamicLimit = RamUtil.FindRbaTagData("0x9F6B" + i.ToString().PadLeft(2, '0'), contactlessData);
                        if (dynamicLimit != null)
                            RamUtil.AddDataTag(result.DynamicReaderLimits, (int) EmvTag.DynamicReaderLimits, dynamicLimit);
                    }
                }

                // Both limits come only from the contactless tags. When a key is absent the value
                // defaults to UInt32.MaxValue, which no amount can exceed.
                result.FloorLimit = RamUtil.GetUintIfKeyExists("0x9F92810F", aidData.ContactlessTags) ?? UInt32.MaxValue;
                result.CvmLimit = RamUtil.GetUintIfKeyExists("0x9F92810E", aidData.ContactlessTags) ?? UInt32.MaxValue;

                uint terminalPerTransactionLimit;
                // The limit is first parsed as hex from 0x9F91851C, so "1000" gives 4096. If that
                // is missing or fails to parse, 0x9F92810D is parsed as decimal, so "1000" gives
                // 1000. If both fail, the limit is UInt32.MaxValue.
                if (!UInt32.TryParse(RamUtil.FindRbaTagData("0x9F91851C", new[] {aidData.ContactlessTags}), NumberStyles.HexNumber, null, out terminalPerTransactionLimit))
                {
                    if (!UInt32.TryParse(RamUtil.FindRbaTagData("0x9F92810D", new[] {aidData.ContactlessTags}), out terminalPerTransactionLimit))
                        terminalPerTransactionLimit = UInt32.MaxValue;
                }

                result.TransactionLimit = terminalPerTransactionLimit;

                string termCapsString = RamUtil.FindRbaTagData("0x9F33", contactlessData);
                if (!String.IsNullOrEmpty(termCapsString))
                    result.ContactlessTerminalCapabilities = RamUtil.StringToByteArray(termCapsString);
                // TTQ is read straight from the contactless dictionary, without the fallback
                // chain. A TTQ that only appears in the contact tags does not reach this property.
                if (aidData.ContactlessTags.ContainsKey("0x9F66"))
                    result.TerminalTransactionQualifiers = RamUtil.StringToByteArray(aidData.ContactlessTags["0x9F66"]);
                result.ContactlessTagData = new ChipData(clessChipData);
            }
            // ContactTagData is always assigned, possibly from an empty list. ContactlessTagData
            // is assigned only inside the contactless block.
            result.ContactTagData = new ChipData(chipData);

            return result;
        }

        /// <summary>
        /// Builds a DOL as the concatenation of each supported tag's identifier bytes followed by
        /// one length byte. Tags whose IsSupported check fails for the device version are left out
        /// entirely.
        /// </summary>
        private byte[] BuildDolMessage(List<TagData> tags)
        {
            List<byte> dol = new List<byte>();

            foreach (TagData tag in tags)
            {
                if (tag.IsSupported(_compatability.Version))
                {
                    foreach (byte b in RamUtil.GetUintBytes(tag.Tag))
                    {
                        // Every zero byte of the tag identifier is dropped, so the identifier is
                        // written using only its non-zero bytes.
                        if (b != 0)
                            dol.Add(b);
                    }

                    // Only the low byte of the length is written, so a length of 300 would be
                    // written as 0x2C.
                    dol.Add(RamUtil.GetLowByte(tag.Length));
                }
            }

            return dol.ToArray();
        }

        private byte[] GetLanguageOptions()
        {
            return GetLanguageOptions(_ramConfig.DefaultLanguage);
        }

        /// <summary>
        /// Produces four bytes: the two 0xFF password bytes and the first two characters of
        /// language, each cast to a byte. A language shorter than two characters throws
        /// IndexOutOfRangeException.
        /// </summary>
        private byte[] GetLanguageOptions(string language)
        {
            return new byte[]
            {
                0xFF, 0xFF, // Use default password
                (byte) language[0], (byte) language[1], //Default Language ("EN")
            };
        }

        private byte[] GetBasicUIOptions()
        {
            string defaultLang = _ramConfig.DefaultLanguage;

            // A fixed six-byte block: password, two language bytes, flags byte and power-up
            // message option. The language is read from _ramConfig on each call.
            return new byte[]
            {
                0xFF, 0xFF, // Use default password
                (byte) defaultLang[0], (byte) defaultLang[1], //Default Language ("EN")
                0x0D, //Flags ("ALWAYS SHOW CARD SUCCESS SCREEN")
                0x00 //Powerup Message Option: Disabled
            };
        }

        private byte[] GetExtendedUIOptions()
        {
            return GetExtendedUIOptions(_ramConfig.DefaultLanguage);
        }

        /// <summary>
        /// Layout: two password bytes, two default-language bytes, a count byte, two bytes per
        /// supported language, then six trailing option bytes. With two supported languages the
        /// result is 4 + 1 + 4 + 6 = 15 bytes. The count is cast to a byte, so more than 255
        /// languages would wrap.
        /// </summary>
        private byte[] GetExtendedUIOptions(string defaultLang)
        {
            List<byte> extOptions = new List<byte>();
            extOptions.AddRange(new byte[]
            {
                0xFF, 0xFF, //Use default password
                (byte) defaultLang[0], (byte) defaultLang[1]
            });

            int numSupportedLangs = _ramConfig.SupportedLanguages.Length;
            extOptions.Add((byte) numSupportedLangs);

            for (int i = 0; i < numSupportedLangs; ++i)
            {
                extOptions.Add((byte) _ramConfig.SupportedLanguages[i][0]);
                extOptions.Add((byte) _ramConfig.SupportedLanguages[i][1]);
            }

            // The first trailing byte is the language-selection flag (0x01 when enabled). The
            // remaining five bytes are fixed.
            extOptions.AddRange(new[]
            {
                (byte) (_ramConfig.LanguageSelectionEnabled ? 0x01 : 0x00), (byte) 0x09, (byte) 0x04, (byte) 0x00, (byte) 0x00, (byte) 0x03
            });

            return extOptions.ToArray();
        }

        private byte[] GetContactlessOptions()
        {
            short ccRespTime = _ramConfig.ContactlessProcessingOutcomeDisplayTime;
            // The display time is split big-endian into two bytes after the two option bytes. A
            // time of 500 (0x01F4) gives 0x01, 0xF4.
            return new[]
            {
                _ramConfig.ContactlessProcessingOptionsByte1,
                _ramConfig.ContactlessProcessingOptionsByte2,
                (byte) (ccRespTime >> 8),
                (byte) ccRespTime
            };
        }

        /// <summary>
        /// Produces a version byte of 0x02, a two-byte length and then the serialized
        /// terminal-default TLV. This is the same header layout that the case 2 branch of
        /// LoadLegacyAidData reads back: the version byte, then (b0 &lt;&lt; 8) | b1 bytes of
        /// defaults.
        /// </summary>
        private byte[] GetAidFileHeader(Dictionary<string, string> defaults)
        {
            List<byte> result = new List<byte>()
            {
                0x02
            };

            byte[] data = new ChipData(GetAidTerminalDefaults(defaults)).SerializeTLV();
            result.Add(RamUtil.GetHighByte(data.Length));
            result.Add(RamUtil.GetLowByte(data.Length));
            result.AddRange(data);

            return result.ToArray();
        }

        /// <summary>
        /// Collects eight terminal-wide tags from the defaults dictionary only. GetAidFileHeader
        /// and LoadAidDataFromEmvConfigFile both use this list, so adding a tag here changes both.
        /// </summary>
        private List<ChipDataElement> GetAidTerminalDefaults(Dictionary<string, string> defaults)
        {
            List<ChipDataElement> tcData = new List<ChipDataElement>();

            RamUtil.AddDataTag(tcData, (int) EmvTag.TerminalCapabilities, RamUtil.FindRbaTagData("0x9F33", new[] {defaults}));
            RamUtil.AddDataTag(tcData, (int) EmvTag.TCC, RamUtil.FindRbaTagData("0x9F35", new[] {defaults}));
            RamUtil.AddDataTag(tcData, (int) EmvTag.AdditionalTerminalCapabilities, RamUtil.FindRbaTagData("0x9F40", new[] {defaults}));
            RamUtil.AddDataTag(tcData, (int) EmvTag.TerminalCountryCode, RamUtil.FindRbaTagData("0x9F1A", new[] {defaults}));
            RamUtil.AddDataTag(tcData, (int) EmvTag.TransactionCurrencyCode, RamUtil.FindRbaTagData("0x5F2A", new[] {defaults}));
            RamUtil.AddDataTag(tcData, (int) EmvTag.TransactionCurrencyExponent, RamUtil.FindRbaTagData("0x5F36", new[] {defaults}));
            RamUtil.AddDataTag(tcData, (int) EmvTag.TerminalType, RamUtil.FindRbaTagData("0x9F39", new[] {defaults}));
            RamUtil.AddDataTag(tcData, (int) EmvTag.MERCHANT_RISK_MANAGEMENT_STAIN_PARAMETERS, RamUtil.FindRbaTagData("0xDF65", new[] {defaults}));

            return tcData;
        }

        /// <summary>
        /// Resets the EMV state before parsing, so data from an earlier load never mixes with the
        /// new one.
        /// </summary>
        private void LoadAidDataFromEmvConfigFile(EmvConfig emvData)
        {
            _emvEnabled = true;
            _aidData = new Dictionary<string, ChipData>();
            _terminalDefaults = null;

            Dictionary<string, string> terminalDefaults = new Dictionary<string, string>();

            Dictionary<string, AidTagData> aidElements = new Dictionary<string, AidTagData>();

            byte priority = 0;
            foreach (string key in emvData.Keys)
            {
                // Each key is classified by prefix in this order, and keys matching none of the
                // three prefixes are ignored. terminalDefaults.Add throws on a duplicate defaults
                // key. The shared priority counter advances once per new terminal name, in the
                // order emvData.Keys yields the keys.
                if (key.StartsWith(INI_AID_DEFAULTS))
                    terminalDefaults.Add(key.Substring(INI_AID_DEFAULTS.Length), emvData[key]);
                else if (key.StartsWith(INI_CONTACT_AID))
                    ParseAid(key, emvData[key], INI_CONTACT_AID, aidElements, ref priority, false);
                else if (key.StartsWith(INI_CONTACTLESS_AID))
                    ParseAid(key, emvData[key], INI_CONTACTLESS_AID, aidElements, ref priority, true);
            }

            // _terminalDefaults is rebuilt from the collected defaults before the AIDs are parsed,
            // even when no AID sections exist.
            _terminalDefaults = new ChipData(GetAidTerminalDefaults(terminalDefaults));
            foreach (string termName in aidElements.Keys)
            {
                // Only the SelectionData of each parsed AID is stored. _aidData.Add throws if two
                // terminal names resolve to the same AID string.
                AidData data = ParseAid(aidElements[termName], terminalDefaults);
                _aidData.Add(data.Aid, new ChipData(data.SelectionData));
            }

            // The DOL lists are sent after every AID has been parsed. A failed send throws out of
            // this method.
            WriteDolData();
        }

        private void LoadAidData_Ini()
        {
            EmvConfig emvCfg = new EmvConfig();

            // If the INI file can't be loaded, the legacy binary file on the device is tried
            // instead. The INI parser is not run in that case.
            if (!RamIniConfigHelpers.LoadConfigFile(this, EMV_CONFIG_INI, emvCfg, true))
            {
                LogMessage(MsrLogLevel.Warning, "AID ini data file not found, attempting to load legacy AidData.dat file.");
                LoadLegacyAidData();
                return;
            }

            LoadAidDataFromEmvConfigFile(emvCfg);
        }

        /// <summary>
        /// Splits a key of the form section prefix + terminal name + ':' + tag name. For a key
        /// whose text after the prefix is "Visa:0x9F33", termName is "Visa" and tagName is
        /// "0x9F33". LastIndexOf is used, so a terminal name may itself contain colons. A key
        /// without a colon makes Substring throw.
        /// </summary>
        public void ParseAid(string key, string value, string section, Dictionary<string, AidTagData> aidElements, ref byte priority, bool isContactless)
        {
            string termName = key.Substring(section.Length, key.LastIndexOf(':') - section.Length);
            string tagName = key.Substring(key.LastIndexOf(':') + 1);

            // The priority rises only when this terminal name has not been seen yet in
            // aidElements. The first terminal therefore gets 1, formatted "01". Being a byte, the
            // counter wraps after 255 names.
            if (!aidElements.ContainsKey(termName))
                priority++;

            AidTagData.ParseIni(aidElements, termName, tagName, value, BitConverter.ToString(new[] {priority}), isContactless);
        }

        private void LoadLegacyAidData()
        {
            try
            {
                // A null result, such as a file that can't be read, disables EMV and clears all
                // AID state.
                byte[] aidData = ReadFile(AidDataFileName);
                if (aidData == null)
                {
                    _emvEnabled = false;
                    _aidData = null;
                    _terminalDefaults = null;
                    LogMessage(MsrLogLevel.Warning, "AID data file not found.  EMV Disabled.");
                    return;
                }

                _emvEnabled = true;
                _aidData = new Dictionary<string, ChipData>();
                _terminalDefaults = null;

                int i = 0;
                // The first byte is the file format version. Version 2 carries a terminal-defaults
                // block before the AID records. Version 1 starts directly with the records.
                byte major = aidData[i++];
                switch (major)
                {
                    case 1:
                        // Version 1.8 or prior didn't have a version byte as the file start, so the first byte at position 0 will always be a 01.
                        // The first byte of a valid version 1.8 AidData file would be one less than the length of data describing the terminal
                        // defaults, which would always be 5-10 bytes, depending on the data.  If the terminal defaults somehow changed to 1 byte,
                        // then the Aid name length would be longer than that. There is no way it could be 1 byte.
                        if (i == 1)
                        {
                            // The i == 1 check is true only when the file itself started with 1.
                            // When control arrives through goto case 1 from version 2, i is past
                            // the defaults block and no warning is logged.
                            LogMessage(MsrLogLevel.Warning,
                                "AID data file version is in an old format ({0} < {1}).  Update needed.  Some functionality may be incorrect.",
                                major, (byte) 0x02);
                        }

                        while (i < aidData.Length)
                        {
                            // Each record starts with a big-endian two-byte length that covers the
                            // AID-length byte, the AID and its tag data. With chipDataLen 16 and
                            // aidLen 7, tagDataLen is 16 - 7 - 1 = 8.
                            int chipDataLen = (aidData[i++] << 8) | aidData[i++];
                            int aidLen = aidData[i++];
                            byte[] aid = new byte[aidLen];
                            Array.Copy(aidData, i, aid, 0, aidLen);
                            i += aidLen;
                            int tagDataLen = chipDataLen - aidLen - 1;
                            byte[] tagData = new byte[tagDataLen];
                            Array.Copy(aidData, i, tagData, 0, tagDataLen);

                            // Each AID is keyed by the printable form of its raw bytes. A repeated
                            // AID makes Add throw, and the catch below logs it.
                            _aidData.Add(PrintableString.CreateRawStringNoBrackets(aid), new ChipData(tagData));
                            i += tagDataLen;
                            LogMessage(MsrLogLevel.Debug2, "Read {0} bytes of tag data for AID {1}", tagDataLen, PrintableString.CreateRawStringNoBrackets(aid));
                        }

                        break;

                    case 2:
                        // The version 2 defaults block is a big-endian two-byte length followed by
                        // that many bytes of chip data. Parsing then continues with the version 1
                        // record loop.
                        int tcLen = (aidData[i++] << 8) | aidData[i++];
                        byte[] defaultTerminalValues = new byte[tcLen];
                        Array.Copy(aidData, i, defaultTerminalValues, 0, tcLen);
                        _terminalDefaults = new ChipData(defaultTerminalValues, false);
                        i += tcLen;
                        goto case 1;

                    default:
                        // Version 0 and anything above 2 disable EMV. The two log messages
                        // separate a newer format from an unrecognised byte.
                        _emvEnabled = false;
                        _aidData = null;
                        if (major > 2)
                            LogMessage(MsrLogLevel.Error,
                                "AID data file version is too new to parse ({0} > {1}).  EMV Disabled.", major, (byte) 0x02);
                        else
                            LogMessage(MsrLogLevel.Error, "Could not determine AID data file version.  Found 0x{0:X2}. EMV Disabled", major);
                        return;
                }

                WriteDolData();
            }
            catch (Exception ex)
            {
                // Exceptions from truncated data, duplicate AIDs or a failed DOL update all end
                // here and are only logged. _emvEnabled and _aidData keep whatever values they had
                // reached when the exception was thrown.
                LogMessage(MsrLogLevel.Warning, "Error while loading Aid Data from device: {0}", ex.Message);
            }
        }

        private void WriteDolData()
        {
            // The five DOL lists are identified to the device by the keys 0 to 4. Each key's
            // payload is built by BuildDolMessage from the matching static tag list.
            Dictionary<byte, byte[]> dolLists = new Dictionary<byte, byte[]>();
            dolLists[0] = BuildDolMessage(RamLib.RamMsrDevice.AmountDolTags);
            dolLists[1] = BuildDolMessage(RamLib.RamMsrDevice.OnlineDolTags);
            dolLists[2] = BuildDolMessage(RamLib.RamMsrDevice.ResponseDolTags);
            dolLists[3] = BuildDolMessage(RamLib.RamMsrDevice.ContactlessResponseDolTags);
            dolLists[4] = BuildDolMessage(RamLib.RamMsrDevice.ContactlessOnlineDolTags);

            foreach (KeyValuePair<byte, byte[]> dol in dolLists)
            {
                // Each list is sent on its own. ThrowIfUnsuccessful stops at the first failure,
                // leaving any later lists unsent.
                IRamResponse response = SendMessageWaitReply(new StandardRamCommands.DOLDataConfigurationEmvCommand(dol.Key, dol.Value));
                ThrowIfUnsuccessful(response, string.Format("Failed to update DOL List {0}", dol.Key));
            }

            LogMessage(MsrLogLevel.Debug1, "WriteDolData(): All DOL lists updated.");
        }

        #endregion

        #region IFileManager

        public byte[] ReadFile(string path)
        {
            return ReadFile(path, MsrLogLevel.Warning);
        }

        public byte[] ReadFile(string path, MsrLogLevel level = MsrLogLevel.Warning)
        {
            // Any path not starting with '/' is treated as relative to HOST_FOLDER. An empty path
            // throws on path[0].
            if (path[0] != '/')
                path = HOST_FOLDER + path;

            IRamResponse response = SendMessageWaitReply(StandardRamCommands.ReadFile(path));


            if (response == null)
            {
                LogMessage(level, "ReadFile(): Unable to read file at path '{0}'", path);
                return null;
            }


            if (response.IsSuccess)
                return response.Data;

            // Response code 0xFFF2 makes the method retry the same path with the block-by-block
            // read instead of reporting an error.
            if (response.ResponseCode == 0xFFF2)
                return ReadLongFile(path, level);

            LogMessage(level, "ReadFile(): Unable to read file at path '{0}': {1:X4}", path, response.ResponseCode);
            return null;
        }

        public bool WriteFile(string path, byte[] data, bool deleteIfExists)
        {
            return WriteFile(path, data, deleteIfExists, null, null, null);
        }

        public bool WriteFile(string path, byte[] data, bool deleteIfExists, Action reportStart, Action<long> reportProgress, Action reportFinish)
        {
            // Unlike ReadFile, this prefix check looks for HOST_FOLDER itself. Any other path has
            // its leading slashes trimmed and HOST_FOLDER put in front.
            if (!path.StartsWith(HOST_FOLDER))
                path = HOST_FOLDER + path.TrimStart('/');

            // The delete uses the prefixed path. If the delete fails, nothing is written.
            if (deleteIfExists)
            {
                if (!DeleteFile(path))
                    return false;
            }

            // A single CreateFile message is used only when path length + 4 + data length is 1025
            // or less. A 20-character path fits 1001 bytes of data, and 1002 bytes go to
            // WriteLongFile.
            if ((path.Length + 4 + data.Length) > 1025)
                return WriteLongFile(path, data, reportStart, reportProgress, reportFinish);

            IRamResponse response = SendMessageWaitReply(StandardRamCommands.CreateFile(path, data));
            if (response != null && response.IsSuccess)
                return true;

            if (response == null)
            {
                LogMessage(MsrLogLevel.Warning, "WriteFile(): No response recieved.");
                return false;
            }

            LogMessage(MsrLogLevel.Warning, "WriteFile(): Received error response: 0x{0:X4}", response.ResponseCode);
            return false;
        }

        public bool DeleteFile(string path)
        {
            IRamResponse response = SendMessageWaitReply(StandardRamCommands.DeleteFile(path));
            // Besides a success response, the codes 0xEF96 and 0xFFFF also count as a completed
            // delete. The path is sent exactly as given, without the HOST_FOLDER prefix that
            // ReadFile and WriteFile add.
            if (response != null && (response.IsSuccess || (response.ResponseCode == 0xEF96 || response.ResponseCode == 0xFFFF)))
                return true;

            if (response == null)
            {
                LogMessage(MsrLogLevel.Error, "DeleteFile(): No response received.");
                return false;
            }

            LogMessage(MsrLogLevel.Error, "DeleteFile(): Could not delete file for unknown reason: 0x{0:X4}", response.ResponseCode);
            return false;
        }

        private byte[] ReadLongFile(string path, MsrLogLevel level = MsrLogLevel.Warning)
        {
            // The list starts with MaxDataFileLength capacity but grows past it if the file is
            // larger.
            List<byte> data = new List<byte>(MaxDataFileLength);

            RamDfsCommand cmd = StandardRamCommands.ReadFileBlock(path);
            IRamResponse response;

            while (true)
            {
                // The same command object is sent again on each loop, so the device keeps its own
                // read position. A null response is logged and the read returns null.
                response = SendMessageWaitReply(cmd);

                if (response == null)
                {
                    LogMessage(level, "ReadFile(): Unable to read file at path '{0}'", path);
                    return null;
                }

                // A success response carries the last chunk of data, which is appended before the
                // accumulated bytes are returned.
                if (response.IsSuccess)
                {
                    data.AddRange(response.Data);
                    return data.ToArray();
                }

                // Response code 8 means more data follows. An empty chunk with code 8 is treated
                // as an error, because repeating the command would otherwise never end.
                if (response.ResponseCode == 8)
                {
                    if (response.Data.Length == 0)
                    {
                        LogMessage(level, "ReadFile(): Error while reading file at path '{0}': No data returned, but instructed to keep reading", path);
                        return null;
                    }

                    data.AddRange(response.Data);
                    continue;
                }

                // Any code other than success or 8 leaves the loop and falls through to the error
                // log.
                break;
            }

            LogMessage(level, "ReadFile(): Error while reading file at path '{0}': {1:X4}", path, response.ResponseCode);
            return null;
        }

        private bool WriteLongFile(string path, byte[] data, Action reportStartOverride, Action<long> reportProgressOverride, Action reportFinishOverride)
        {
            // The first block's timeout scales with file size at an assumed 50 bytes per unit. A
            // 100000-byte file gives 2000, used only if it exceeds DefaultTimeout.
            int writeRate = 50; // bytes per second;
            int timeoutFactor = (data.Length/writeRate);
            int interpacketTimeout = Math.Max(DefaultTimeout, timeoutFactor);
            // Each block carries at most 1016 - path.Length bytes of data. With a 16-character
            // path that is 1000 bytes, and a 2500-byte file gives numPackets = 2 + 1 = 3.
            int maxFilePayloadLen = 1016 - path.Length;
            int numPackets = (data.Length/maxFilePayloadLen) + 1;
            int startIndex = 0;

            SendMessageWaitReply(StandardRamCommands.TurnOffScreenSaver());
            SendMessageWaitReply(StandardRamCommands.ClearDisplay());

            if (reportStartOverride != null)
                reportStartOverride.Invoke();
            else
                DisplayText(1, path);

            SendMessageWaitReply(new StandardRamCommands.AddAllDataFilesDfsCommand());

            IRamResponse response;
            do
            {
                // Each block sends the slice starting at startIndex. The enlarged timeout applies
                // only to the first block and then drops back to DefaultTimeout.
                response = SendMessageWaitReply(StandardRamCommands.WriteFileBlock(path, data, startIndex, maxFilePayloadLen), interpacketTimeout);
                // The send options are switched to NoTrace after the first block. They are set
                // back to None on each shown exit path: no reply, error reply and normal
                // completion.
                _sendMessageOptions = SendMessageOptions.NoTrace;
                interpacketTimeout = DefaultTimeout;

                if (response == null)
                {
                    _sendMessageOptions = SendMessageOptions.None;
                    throw new MsrFailureException("WriteLongFile(): No reply from device");
                }

                if (!response.IsSuccess)
                {
                    LogMessage(MsrLogLevel.Information, "WriteLongFile(): Received error response: 0x{0:X4}", response.ResponseCode);
                    _sendMessageOptions = SendMessageOptions.None;
                    return false;
                }

                startIndex += maxFilePayloadLen;
                // Progress is reported after every fifth block (blocks 5, 10, ...). The default
                // display shows blocks sent over numPackets, for example "5K/12K".
                if ((startIndex/maxFilePayloadLen)%5 == 0)
                {
                    if (reportProgressOverride != null)
                        reportProgressOverride.Invoke(startIndex);
                    else
                        DisplayText(DisplayLine.ConfirmAmount, string.Format("{0}K/{1}K", startIndex/maxFilePayloadLen, numPackets));
                }
            } while (startIndex < data.Length);

            _sendMessageOptions = SendMessageOptions.None;

            // Success of the whole write is decided by the reply to this second
            // AddAllDataFilesDfsCommand, sent after the last block.
            response = SendMessageWaitReply(new StandardRamCommands.AddAllDataFilesDfsCommand());

            if (response.IsSuccess)
            {
                if (reportFinishOverride != null)
                    reportFinishOverride.Invoke();
                else
                    SendMessageWaitReply(StandardRamCommands.DisplayText(_compatability.CanDisplayEcrPrompts, RamPrompt.Complete, GetCurrentCardholderLanguage(), _ramConfig.DefaultLanguage, this));
                return true;
            }

            LogMessage(MsrLogLevel.Warning, "WriteLongFile(): Received error response: 0x{0:X4}", response.ResponseCode);
            return false;
        }

        #endregion

        #region IMsrDevice

        public bool SendOpenLinkMessage()
        {
            return dev.EstablishLink();
        }

        public bool SendCancelCommand()
        {
            return dev.SendCancelCommand();
        }

        #endregion

        #region Synchronous Message Support

        /// <summary>
        /// With these Conditional attributes, calls to this method are kept only in builds defining
        /// DEBUG or DEBUG_DISPATCH_THREADS. Otherwise they are removed, and the body is empty
        /// either way.
        /// </summary>
        [Conditional("DEBUG")]
        [Conditional("DEBUG_DISPATCH_THREADS")]
        private void VerifyRunningOnDeviceMessageThread()
        {
        }

        /// <summary>
        /// Retries SeizeDispatchThread every 100 ms until timeoutTicks milliseconds have passed. A
        /// value of 500 allows about five attempts. A value of 0 makes no attempt and returns a
        /// failed lock at once.
        /// </summary>
        private EventQueue.Lock TrySeizeDispatchThread(ushort timeoutTicks)
        {
            DateTime start = DateTime.Now;
            EventQueue.Lock locked;

            while (DateTime.Now.Subtract(start).TotalMilliseconds < timeoutTicks)
            {
                locked = SeizeDispatchThread();
                if (locked.IsLockAcquired)
                    return locked;
                Thread.Sleep(100);
            }

            return EventQueue.CreateFailedLock();
        }

        /// <summary>
        /// A lock obtained while an asynchronous command is running is disposed and replaced by a
        /// failed lock, so callers never hold the dispatch thread during an async command.
        /// </summary>
        private EventQueue.Lock SeizeDispatchThread()
        {
            EventQueue.Lock locked = dev.SeizeDispatchThread();
            if (locked.IsLockAcquired && IsAsyncCommandInProgress)
            {
                locked.Dispose();
                return EventQueue.CreateFailedLock();
            }

            return locked;
        }

        /// <summary>
        /// The event is reset before the new predicate is installed, so an earlier Set cannot
        /// satisfy the next wait. The handler is then attached to dev to receive incoming messages.
        /// </summary>
        private void SetSyncReplyPredicate(Predicate<byte[]> pred)
        {
            _syncReply_event.Reset();
            _syncReply_match = pred;
            dev.SynchronousHandler = SyncReplyHandler;
        }

        private bool SyncReplyHandler(byte[] message)
        {
            // The predicate field is copied to a local once, so a concurrent change cannot swap or
            // null it between the null check and the call.
            Predicate<byte[]> pred = _syncReply_match;
            if (null != pred && pred(message))
            {
                // The reply is stored before the event is set, so the waiting thread sees the
                // message when it wakes. Returning true marks the message as consumed by the
                // synchronous waiter.
                _syncReply_reply = message;
                _syncReply_event.Set();
                return true;
            }

            return false;
        }

        internal bool ValidIfData(byte[] b)
        {
            // Any non-empty message is accepted as the reply. This predicate is the default used
            // by the SendMessageWaitReply overloads below.
            return b.Length != 0;
        }

        #endregion

        #region SendMessageWaitReply Variants

        public IRamResponse SendMessageWaitReply(IRamCommand cmd)
        {
            return SendMessageWaitReply(cmd, DefaultTimeout);
        }

        private IRamResponse SendMessageWaitReply(IRamCommand cmd, int timeoutMs)
        {
            return SendMessageWaitReply(cmd, ValidIfData, timeoutMs);
        }

        public IRamResponse SendConfigMessage(IRamCommand cmd, string failureMsg)
        {
            return SendConfigMessage(cmd, failureMsg, null);
        }

        /// <summary>
        /// Sends with ConfigTimeout instead of DefaultTimeout and throws through
        /// ThrowIfUnsuccessful on failure. The success message is logged only when one is given.
        /// </summary>
        public IRamResponse SendConfigMessage(IRamCommand cmd, string failureMsg, string successMsg)
        {
            IRamResponse response = SendMessageWaitReply(cmd, ValidIfData, ConfigTimeout);
            ThrowIfUnsuccessful(response, failureMsg);
            if (successMsg != null)
                LogMessage(MsrLogLevel.Debug1, successMsg);
            return response;
        }

        #endregion
    }
}
