/*
 * Converts a device configuration to and from a sectioned text format.
 * V2ConfigFormatter.WriteConfig walks a DeviceConfiguration and emits Meta, Main, BinMap, Strings,
 * SecurePrompts, script, EMV, RID/AID and CAKeys sections in a fixed order. V2ConfigFileParser is
 * fed one IniFileEntry at a time through ProcessIniEntry, which routes each entry by section class
 * and name to a handler that mutates the shared DeviceConfiguration. Several handlers keep a
 * half-built list or the current RID between a section's SectionStart and SectionEnd entries, so
 * entries must arrive in file order. A CardTypes section must come before any BinMap line that
 * names a card type. A failure on one entry is recorded as an error string and parsing continues
 * with the next entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ZalroNo;
using static ZalroNo.ConfigObject;
using MsrLib;
using LorroTra;

namespace RbaLib
{
    internal partial class CpxMsrDevice
        : MsrDeviceDriverBase
        , IMsrDeviceDriver
        , IArgvBuilderVariableProvider
    {
        #region classes for V2ConfigFormatter

        /// <summary>
        /// AID properties extended with a card type; the parser's current and default AID fields
        /// use this type.
        /// </summary>
        public class AIDPropertiesEx : AIDProperties
        {
            CardTypeDefinition _cardType;

            public CardTypeDefinition CardType
            {
                get { return _cardType; }
                set { _cardType = value; }
            }
        }

        public partial class V2ConfigFormatter
        {
            /// <summary>
            /// Meta, BinMap, Strings and SecurePrompts are written only when present, while Main,
            /// the two scripts, EMV, RID/AID and CAKeys are always written. Because of that,
            /// B2ConfigObject, Read, Init and Idle must be non-null, since they are dereferenced
            /// without checks.
            /// </summary>
            public void WriteConfig(DeviceConfiguration cfg)
            {
                if (cfg.Meta != null)
                {
                    BeginSection("Meta");
                    WriteNonBlank("Description", cfg.Meta.Description);
                    WriteNonBlank("ScriptVersion", cfg.Meta.ScriptVersion);
                    EndSection();
                }

                HostProperties hp = cfg.B2ConfigObject.Host;
                TerminalProperties tp = cfg.B2ConfigObject.Terminal;
                ContactlessProperties cp = cfg.B2ConfigObject.Contactless;

                BeginSection("Main");
                WriteEntry("MacCalculatorType", cfg.MacCalculatorType.ToString());
                WriteEntry("HostSupportType", cfg.HostSupportType.ToString());
                WriteEntry("MerchantId", hp.MerchantID);
                WriteEntry("TerminalId", hp.TerminalID);
                WriteEntry("EnableDebitCashback", tp.EnableDebitCashback);
                WriteEntry("EnableTip", tp.EnableDebitTip);
                // On reading, this value goes back through ParseLanguageCode, which accepts only
                // en, fr, English and French.
                WriteEntry("MerchantLanguage", GetLanguageCode(tp.MerchantLanguage));
                WriteEntry("MCC", tp.MerchantCatCode);
                WriteComment("Timeouts are in milliseconds");
                // Written as plain integers with ToString, and read back with int.Parse in
                // ProcessMainEntry.
                WriteEntry("CardEntryTimeout", tp.CardEntryTimeout.ToString());
                WriteEntry("StandardEntryTimeout", tp.StandardEntryTimeout.ToString());
                WriteEntry("PinEntryTimeout", tp.PINEntryTimeout.ToString());
                WriteComment("Maximum number of attempts to read a magnetic strip before giving up");
                // Read back into cfg.Read.RetryLimit by the maxreadattempts key.
                WriteEntry("MaxReadAttempts", cfg.Read.RetryLimit);
                EndSection();

                if (cfg.BinMap != null && cfg.BinMap.Entries != null)
                {
                    BeginSection("BinMap");
                    foreach (var e in cfg.BinMap.Entries)
                    {
                        // Always six fields, for example 400000,499999,101,V,I,C. When read back,
                        // a one-character card type code makes the parser treat field 4 as the
                        // special code and field 5 as the chip code. The space written for
                        // non-Interac cards is trimmed to an empty special code, which yields no
                        // flags.
                        WriteKeyless(string.Format("{0},{1},{2},{3},{4},{5}",
                            e.BinStart,
                            e.BinEnd,
                            e.ServiceCode,
                            e.CardType.CardTypeCode,
                            e.InteracCard ? "I" : " ",
                            e.RequireChip ? "C" : "S"));
                    }
                    EndSection();
                }

                if (cfg.StringTable != null)
                {
                    foreach (var kSrc in cfg.StringTable)
                    {
                        // A language with no strings produces no section at all.
                        if (kSrc.Value.Count == 0) continue;

                        // The dictionary key is the language stored as an int, matching the (int)
                        // cast the parser applies when it calls AddString.
                        TxnObject.Language lang = (TxnObject.Language)kSrc.Key;
                        // Written with class Strings and the language code as section name, which
                        // is how the parser recognises a strings section and picks its language.
                        BeginSection("Strings", GetLanguageCode(lang));
                        foreach (var kv in kSrc.Value)
                        {
                            WriteEntry(kv.Key, kv.Value);
                        }
                        EndSection();
                    }
                }

                if (cfg.SecurePrompts != null)
                {
                    BeginSection("SecurePrompts");
                    foreach (var prompt in cfg.SecurePrompts)
                    {
                        // Produces "text":NN:mac with the index padded to two digits, so index 5
                        // becomes 05. The parser splits this on colons, requires exactly three
                        // fields and an 8-character MAC, and strips the quotes with
                        // UnescapeString.
                        WriteKeyless(string.Format("\"{0}\":{1:00}:{2}", prompt.Text, prompt.Index, prompt.Mac));
                    }
                    EndSection();
                }

                // Only the Init and Idle scripts are written, although the parser stores every
                // script section by name.
                WriteScript("Init", cfg.Init.InitScript);
                WriteScript("Idle", cfg.Idle.IdleScript);

                EMVProperties emv = cfg.B2ConfigObject.EMV;

                BeginSection("EMV");
                // Enabled is always written; the other EMV values are written only when EMV is on.
                WriteEntry("Enabled", emv.EnableEMV);
                if (emv.EnableEMV)
                {
                    WriteEntry("TerminalCapabilities", emv.TerminalCapabilities);
                    WriteEntry("AdditionalTerminalCapabilities", emv.AdditionalTerminalCapabilities);
                    WriteEntry("CountryCode", emv.CountryCode);
                    WriteEntry("CurrencyCode", emv.CurrencyCode);
                    WriteEntry("TerminalType", emv.TerminalType);
                }
                EndSection();

                // Each RID gets a section holding just its name. Its AIDs follow as separate
                // sections directly after it, so on reading they come after the RID they belong
                // to.
                foreach (RIDProperties rp in cfg.B2ConfigObject.RIDList)
                {
                    BeginSection("RID", rp.RID);
                    WriteEntry("Name", rp.Name);
                    EndSection();

                    foreach (AIDProperties ap in rp.AIDList)
                    {
                        BeginSection("AID", ap.AID);
                        WriteEntry("Name", ap.Name);
                        WriteEntry("EnablePartialSelection", ap.EnablePartialSelection);
                        WriteEntry("EnableFallback", ap.EnableFallback);
                        WriteEntry("AppVersion", ap.AppVersion);
                        WriteEntry("MaxTargetPercentage", ap.MaxTargetPercentage);
                        WriteEntry("TargetPercentage", ap.TargetPercentage);
                        WriteEntry("Threshold", ap.Threshold);
                        WriteEntry("FloorLimit", ap.FloorLimit);
                        WriteEntry("TACDefault", ap.TACDefault);
                        WriteEntry("TACDenial", ap.TACDenial);
                        WriteEntry("TACOnline", ap.TACOnline);
                        WriteEntry("DefaultTDOL", ap.DefaultTDOL);
                        WriteEntry("DefaultDDOL", ap.DefaultDDOL);
                        EndSection();
                    }
                }

                BeginSection("CAKeys");
                WriteComment("Format: RID,Index,ExpiryDate,Modulus,ExpiryDate,Hash (no spaces!)");
                foreach (CAKey cak in cfg.B2ConfigObject.CAKeys)
                {
                    WriteKeyless(FormatGlobalCAKeyLine(cak));
                }
                EndSection();
            }
        }

        private partial class V2ConfigFileParser
        {
            /// <summary>
            /// Error and warning messages accumulate across every entry processed by this parser
            /// instance.
            /// </summary>
            readonly List<string> _warnings = new List<string>();
            readonly List<string> _errors = new List<string>();
            /// <summary>
            /// The configuration being filled in place; every handler writes into this shared
            /// object.
            /// </summary>
            readonly DeviceConfiguration cfg;

            /// <summary>
            /// Keyed by the upper-cased RID so ProcessRidEntry can reject a second section for the
            /// same RID.
            /// </summary>
            private Dictionary<string, RIDProperties> ridCache = new Dictionary<string, RIDProperties>();
            private Dictionary<string, AIDProperties> aidCache = new Dictionary<string, AIDProperties>();
            private AIDPropertiesEx defaultAid = new AIDPropertiesEx();

            public V2ConfigFileParser(DeviceConfiguration configObject)
            {
                cfg = configObject;
            }

            /// <summary>
            /// Returns null rather than an empty array when there are no errors, so callers must
            /// test for null.
            /// </summary>
            public string[] GetErrors()
            {
                if (_errors.Count == 0) return null;
                return _errors.ToArray();
            }

            /// <summary>
            /// Same as GetErrors: null when there are no warnings.
            /// </summary>
            public string[] GetWarnings()
            {
                if (_warnings.Count == 0) return null;
                return _warnings.ToArray();
            }

            /// <summary>
            /// Handlers here throw plain Exception with a self-describing message, so that type
            /// name is left out of the error text. Other types, such as FormatException from
            /// int.Parse or ApplicationException from UnescapeString, get their name prefixed.
            /// </summary>
            static bool ShouldLogExceptionType(Type t)
            {
                if (t == typeof(Exception))
                    return false;

                return true;
            }

            /// <summary>
            /// Builders that exist only between a section's SectionStart and SectionEnd. An Entry
            /// arriving before its SectionStart finds null, and the resulting exception is recorded
            /// by ProcessIniEntry.
            /// </summary>
            List<BinMapEntry> bme_list;
            List<CpxRegisteredPrompt> prompts;
            List<CpxScriptCommand> commands;

            /// <summary>
            /// Set when a RID section starts; later Name entries apply to the most recently started
            /// RID.
            /// </summary>
            private RIDProperties currentRid;
            private AIDPropertiesEx currentAid;

            /// <summary>
            /// FileEnd is ignored. Section classes and names are matched case-insensitively, and
            /// unknown ones are skipped silently. Any exception from a handler is turned into one
            /// error string, so a bad line does not stop the rest of the file.
            /// </summary>
            public void ProcessIniEntry(IniFileEntry entry)
            {
                if (entry.EntryType == IniEntryType.FileEnd)
                    return;

                try
                {
                    switch (entry.SectionClass.ToLowerInvariant())
                    {
                        // An entry whose section has no class is routed by its section name
                        // instead.
                        case "":
                            switch (entry.SectionName.ToLowerInvariant())
                            {
                                case "meta":
                                    ProcessMetaEntry(entry);
                                    break;
                                case "main":
                                    ProcessMainEntry(entry);
                                    break;
                                case "binmap":
                                    ProcessBinMap(entry);
                                    break;
                                case "cardtypes":
                                    ProcessCardTypes(entry);
                                    break;
                                case "secureprompts":
                                    ProcessSecurePrompts(entry);
                                    break;
                                case "emv":
                                    ProcessEmvEntry(entry);
                                    break;
                                case "cakeys":
                                    ProcessCaKeys(entry);
                                    break;
                            }
                            break;
                        case "script":
                            ProcessScriptDefinition(entry);
                            break;
                        case "rid":
                            ProcessRidEntry(entry);
                            break;
                        case "aid":
                            ProcessAidEntry(entry);
                            break;
                        case "strings":
                            // The section name is the language code. An unrecognised code records
                            // an error, and AddString is still called with -1 as the language key.
                            if (entry.EntryType == IniEntryType.Entry)
                                cfg.AddString((int)ParseLanguageCode(entry.SectionName), entry.Key, entry.Value);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("Error at line {0}", entry.LineNumber);
                    if (entry.EntryType == IniEntryType.Entry && !string.IsNullOrEmpty(entry.Key))
                    {
                        sb.AppendFormat("({0})", entry.Key);
                    }
                    sb.Append(": ");

                    Type xt = ex.GetType();

                    if (ShouldLogExceptionType(xt))
                    {
                        sb.Append(xt.Name).Append(": ");
                    }
                    sb.Append(ex.Message);
                    _errors.Add(sb.ToString());
                }
            }

            /// <summary>
            /// A Meta SectionStart creates a fresh MetadataConfiguration, replacing any earlier
            /// one. Keys other than description and scriptversion are ignored.
            /// </summary>
            void ProcessMetaEntry(IniFileEntry entry)
            {
                if (entry.EntryType == IniEntryType.SectionStart)
                {
                    cfg.Meta = new MetadataConfiguration();
                }
                else if (entry.EntryType == IniEntryType.Entry)
                {
                    switch (entry.Key.ToLowerInvariant())
                    {
                        case "description":

                            cfg.Meta.Description = entry.Value;
                            break;
                        case "scriptversion":
                            cfg.Meta.ScriptVersion = entry.Value;
                            break;
                    }
                }
            }

            /// <summary>
            /// Gets the named enum member from the specified type.  The names are matched
            /// case insensitively.
            /// </summary>
            /// <typeparam name="T">The Type of the enum</typeparam>
            /// <param name="value">The string name of the value</param>
            public static T ParseEnum<T>(string value)
            {
                // Defaults to case-insensitive matching.
                return ParseEnum<T>(value, true);
            }

            /// <summary>
            /// Gets the named enum member from the specified type.
            /// </summary>
            /// <typeparam name="T">The Type of the enum</typeparam>
            /// <param name="value">The string name of the value</param>
            /// <param name="ignoreCase">Indicates if the value should be matched case insensitively.</param>
            public static T ParseEnum<T>(string value, bool ignoreCase)
            {
                try
                {
                    // Enum.Parse also accepts numeric strings and comma-separated name lists, so
                    // those pass as well.
                    return (T)Enum.Parse(typeof(T), value, ignoreCase);
                }
                catch (Exception ex)
                {
                    // ArgumentException covers unknown, empty and null values, and
                    // OverflowException covers out-of-range numbers. Both are rethrown as one
                    // Exception listing every valid name, for example "Invalid enum value 'x':
                    // Valid values are: A B", with "flags" instead of "values" when the enum has
                    // FlagsAttribute.
                    if (ex is ArgumentException || ex is OverflowException)
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendFormat("Invalid enum value '{0}': Valid ", value);
                        bool hasFlags = typeof(T).IsDefined(typeof(FlagsAttribute), false);
                        if (hasFlags)
                            sb.Append("flag");
                        else
                            sb.Append("value");
                        sb.Append("s are: ");
                        string[] names = Enum.GetNames(typeof(T));
                        sb.Append(string.Join(" ", names));
                        throw new Exception(sb.ToString(), ex);
                    }
                    else throw;
                }
            }

            /// <summary>
            /// Accepts only "True" or "False" in any letter case; values such as yes or 1 throw.
            /// </summary>
            public static bool ParseBool(string value)
            {
                if (bool.TrueString.Equals(value, StringComparison.OrdinalIgnoreCase))
                    return true;
                if (bool.FalseString.Equals(value, StringComparison.OrdinalIgnoreCase))
                    return false;

                throw new Exception(string.Format("Got '{0}', valid values are {1} or {2}",
                                                  value, bool.TrueString, bool.FalseString));
            }

            /// <summary>
            /// Matching is case-sensitive, so "EN" is rejected. The full names English and French
            /// are accepted but add a warning. An invalid code records an error and returns -1 cast
            /// to Language instead of throwing, so the caller still assigns a value.
            /// </summary>
            public TxnObject.Language ParseLanguageCode(string s)
            {
                switch (s)
                {
                    case "en": return TxnObject.Language.English;
                    case "fr": return TxnObject.Language.French;
                    case "English":
                        _warnings.Add("ParseLanguageCode(): Interpreting 'English' as 'en'");
                        return TxnObject.Language.English;
                    case "French":
                        _warnings.Add("ParseLanguageCode(): Interpreting 'French' as 'fr'");
                        return TxnObject.Language.French;
                    default: {
                        string m = "ParseLanguageCode(): Invalid language code '"+s+"'";
                        _errors.Add(m);
                        return (TxnObject.Language)(-1);
                    }
                }
            }

            /// <summary>
            /// Only key/value entries count, with keys matched case-insensitively and unknown keys
            /// ignored. The int.Parse calls use the current culture, and their exceptions end up in
            /// the error list. PesterForCardRemoval is read here but WriteConfig does not write it.
            /// </summary>
            private void ProcessMainEntry(IniFileEntry entry)
            {
                if (entry.EntryType != IniEntryType.Entry) return;

                string key = entry.Key.ToLowerInvariant();

                switch (key)
                {
                    case "maccalculatortype":
                        cfg.MacCalculatorType = ParseEnum<MacCalculatorType>(entry.Value);
                        break;

                    case "hostsupporttype":
                        cfg.HostSupportType = ParseEnum<HostSupporType>(entry.Value);
                        break;

                    case "merchantid":
                        cfg.B2ConfigObject.Host.MerchantID = entry.Value;
                        break;

                    case "terminalid":
                        cfg.B2ConfigObject.Host.TerminalID = entry.Value;
                        break;

                    case "enabledebitcashback":
                        cfg.B2ConfigObject.Terminal.EnableDebitCashback = ParseBool(entry.Value);
                        break;

                    case "enabletip":
                        cfg.B2ConfigObject.Terminal.EnableDebitTip = ParseBool(entry.Value);
                        break;

                    case "merchantlanguage":
                        cfg.B2ConfigObject.Terminal.MerchantLanguage = ParseLanguageCode(entry.Value);
                        break;

                    case "mcc":
                        cfg.B2ConfigObject.Terminal.MerchantCatCode = entry.Value;
                        break;

                    case "cardentrytimeout":
                        cfg.B2ConfigObject.Terminal.CardEntryTimeout = int.Parse(entry.Value);
                        break;

                    case "pinentrytimeout":
                        cfg.B2ConfigObject.Terminal.PINEntryTimeout = int.Parse(entry.Value);
                        break;

                    case "standardentrytimeout":
                        cfg.B2ConfigObject.Terminal.StandardEntryTimeout = int.Parse(entry.Value);
                        break;

                    case "maxreadattempts":
                        cfg.Read.RetryLimit = int.Parse(entry.Value);
                        break;

                    case "pesterforcardremoval":
                        cfg.PesterForCardRemoval = ParseBool(entry.Value);
                        break;
                }
            }

            /// <summary>
            /// Builds a card type from a single type code plus a string of flag letters OR-ed
            /// together. For example, "IL" gives Interac | LuhnCheck, while an empty or all-space
            /// string gives None. Letters are case-sensitive, so 'i' throws, and a repeated letter
            /// has no extra effect.
            /// </summary>
            static CardTypeDefinition ParseCardTypeDefinition(string typeCode, string specialCode)
            {
                CardTypeDefinition def = new CardTypeDefinition();
                def.CardTypeCode = typeCode;

                // Special code chars:
                // - I = Interac
                // - V = Visa fallback magic
                // - T = Prompt for Tip
                // - L = Perform Luhn check
                // - O = Prompt for cashback
                CardTypeFlags flags = CardTypeFlags.None;
                // -( SPACE  =  none )

                foreach (char c in specialCode)
                {
                    switch (c)
                    {
                        case ' ': break;
                        case 'I': flags |= CardTypeFlags.Interac; break;
                        case 'V': flags |= CardTypeFlags.VisaFallbackMagic; break;
                        case 'T': flags |= CardTypeFlags.PromptForTip; break;
                        case 'O': flags |= CardTypeFlags.PromptForCashback; break;
                        case 'L': flags |= CardTypeFlags.LuhnCheck; break;
                        default: throw new Exception("Unknown flag character '" + c + "'");
                    }
                }
                def.Flags = flags;
                return def;
            }

            /// <summary>
            /// Parse BinMapEntry strings into structured form.
            /// 
            /// Format is:
            /// 
            ///    BIN-START, BIN-END, SRC-MASK, CARD-TYPE*, SPECIAL-CODE**, CHIP-CODE***
            /// 
            /// *CARD-TYPE longer than one character references a known card type
            /// definition, and SPECIAL-CODE is then omitted.  Otherwise it is a single
            /// character followed by SPECIAL-CODE.
            /// 
            /// **SPECIAL-CODE is a string in which each character carries special meaning:
            /// 
            /// I = Interac
            /// V = Perform magic on VISA fallback swipes.
            /// L = Perform Luhn check on PAN.
            /// T = Prompt for tip.
            /// O = Prompt for cashback.
            /// 
            /// SPACE = none of the above
            /// 
            /// Any other character is rejected.
            /// 
            /// ***CHIP-CODE is required and can be:
            /// 
            ///   S = Non-Chip (Track 1/2/3 swipe)
            ///   C = Chip (must use EMV)
            ///   U = Chip (but we don't support it)
            /// </summary>
            /// <param name="line">BinMap entry string</param>
            /// <returns>Structured BinMapEntry with all members initialized.</returns>
            BinMapEntry ParseBinMapEntry(string line)
            {
                // The field count is not checked. A line with too few fields fails with an index
                // error, which ProcessIniEntry records.
                var fields = line.Split(',');

                // trim all fields
                for (int i = 0; i < fields.Length; i++)
                {
                    fields[i] = fields[i].Trim();
                }

                // Only lengths are checked; the characters themselves are not validated as digits.
                if (fields[0].Length != 6)
                    throw new Exception("Bin start should be length 6, but got " + fields[0].Length);
                if (fields[1].Length != 6)
                    throw new Exception("Bin end should be length 6, but got " + fields[1].Length);
                if (fields[2].Length != 3)
                    throw new Exception("SRC mask should be length 3, but got " + fields[2].Length);

                var result = new BinMapEntry();
                result.BinStart = fields[0];
                result.BinEnd = fields[1];
                result.ServiceCode = fields[2];

                string typeCode = fields[3];
                CardTypeDefinition def;
                int fi;
                // For 400000,499999,101,VISA,C the type is looked up by name and the chip code is
                // field 4. For 400000,499999,101,V,IL,C an unnamed definition is built inline and
                // the chip code is field 5.
                if (typeCode.Length > 1)
                {
                    def = LookupCardType(typeCode);
                    fi = 4;
                }
                else
                {
                    def = ParseCardTypeDefinition(fields[3], fields[4]);
                    fi = 5;
                }
                result.CardType = def;

                // The chip code must be exactly S, C or U in upper case after trimming.
                switch (fields[fi])
                {
                    case "S":
                        result.ChipMode = ChipMode.NonChip;
                        break;
                    case "C":
                        result.ChipMode = ChipMode.ChipCard;
                        break;
                    case "U":
                        result.ChipMode = ChipMode.UnsupportedChipCard;
                        break;
                    default:
                        throw new Exception("Unknown ChipMode code: '" + fields[fi] + "'");
                }

                return result;
            }

            /// <summary>
            /// Entries are collected from SectionStart onward and published to cfg.BinMap only at
            /// SectionEnd. A line that fails to parse is left out of the table without stopping the
            /// section.
            /// </summary>
            private void ProcessBinMap(IniFileEntry entry)
            {
                switch (entry.EntryType)
                {
                    case IniEntryType.SectionStart:
                        bme_list = new List<BinMapEntry>();
                        break;
                    case IniEntryType.SectionEnd:
                        BinMapTable bin_map = new BinMapTable();
                        bin_map.Entries = bme_list.ToArray();
                        cfg.BinMap = bin_map;
                        break;
                    case IniEntryType.Entry:
                        bme_list.Add(ParseBinMapEntry(entry.Value));
                        break;
                }
            }

            /// <summary>
            /// The entry key becomes the type name, and the value holds the type code and flag
            /// letters. For example, key VISA with value "V, L" gives code V with the LuhnCheck
            /// flag.
            /// </summary>
            static CardTypeDefinition ParseCardTypeEntry(IniFileEntry entry)
            {
                var fields = entry.Value.Split(',');

                // trim all fields
                for (int i = 0; i < fields.Length; i++)
                {
                    fields[i] = fields[i].Trim();
                }

                var def = ParseCardTypeDefinition(fields[0], fields[1]);
                def.TypeName = entry.Key;
                return def;
            }

            private void ProcessCardTypes(IniFileEntry entry)
            {
                switch (entry.EntryType)
                {
                    case IniEntryType.SectionStart:
                        // A CardTypes section clears any definitions already loaded, so a later
                        // section replaces an earlier one. BinMap lines can only reference names
                        // defined before them.
                        cfg.CardTypes.Clear();
                        break;
                    case IniEntryType.SectionEnd:
                        break;
                    case IniEntryType.Entry:
                        var def = ParseCardTypeEntry(entry);
                        cfg.CardTypes.Add(def.TypeName, def);
                        break;
                }
            }

            /// <summary>
            /// A value shorter than two characters or not starting with a quote is returned
            /// unchanged. Otherwise the quotes are removed and bracket escapes are expanded: [[
            /// gives a literal '[' and [NAME] gives the character from RbaUtil.GetControlChar. When
            /// that finds nothing and the name starts with U or u, the name's first two characters
            /// are skipped and the rest is read as hex, so U+0041 gives 'A'. A lone ']' is copied
            /// as is.
            /// </summary>
            static string UnescapeString(string s)
            {
                if (s.Length < 2) return s;
                if (s[0] != '"') return s;
                // An opening quote without a matching closing quote is an error.
                if (s[s.Length-1] != '"') throw new ApplicationException("Unclosed '\"'");
                s = s.Substring(1, s.Length-2);
                StringBuilder sb = new StringBuilder(s.Length);
                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];

                    if (c == '[')
                    {
                        ++i;
                        if (i >= s.Length) throw new ApplicationException("Unexpected trailing '['");
                        c = s[i];
                        if (c == '[') sb.Append('['); // the escaped '['
                        else
                        {
                            int nameStart = i;
                            // The search for the closing bracket starts at the name's first
                            // character; i then rests on ']' so the loop's increment continues
                            // after it.
                            i = s.IndexOf(']', i);
                            if (i < 0)
                                throw new ApplicationException("Unclosed '['");
                            string v = s.Substring(nameStart, i-nameStart);
                            int cc = RbaUtil.GetControlChar(v);
                            if (cc >= 0) sb.Append((char)cc);
                            else if (c == 'U' || c == 'u')
                            {
                                cc = int.Parse(v.Substring(2), NumberStyles.HexNumber);
                                sb.Append((char)cc);
                            }
                            else throw new ApplicationException("Don't know what to do with ["+v+"]");
                        }
                    }
                    else sb.Append(c);
                }
                return sb.ToString();
            }

            /// <summary>
            /// Expects text:index:mac, for example "Enter PIN":03:ABCDEF12, which gives text Enter
            /// PIN, index 3 and that MAC. The prompt text cannot contain a colon, because that
            /// changes the field count.
            /// </summary>
            static CpxRegisteredPrompt ParseRegisteredPrompt(string line)
            {
                string[] fields = line.Split(':');

                if (fields.Length != 3)
                {
                    throw new Exception(string.Format("Registered prompt definition should be 3 colon-separated fields (text:index:mac), but got {0}", fields.Length));
                }
                if (fields[2].Length != 8)
                    throw new Exception("MAC field should be 8 characters long!");

                int idx = int.Parse(fields[1]);

                return new CpxRegisteredPrompt(UnescapeString(fields[0]), idx, fields[2]);
            }

            /// <summary>
            /// Follows the same start, collect, publish-at-end pattern as ProcessBinMap;
            /// cfg.SecurePrompts is replaced only when the section ends.
            /// </summary>
            private void ProcessSecurePrompts(IniFileEntry entry)
            {
                switch (entry.EntryType)
                {
                    case IniEntryType.SectionStart:
                        prompts = new List<CpxRegisteredPrompt>();
                        break;
                    case IniEntryType.SectionEnd:
                        cfg.SecurePrompts = prompts.ToArray();
                        break;
                    case IniEntryType.Entry:
                        prompts.Add(ParseRegisteredPrompt(entry.Value));
                        break;
                }
            }

            /// <summary>
            /// Handle prefixed time delay and parse possible String escape.
            /// </summary>
            static CpxScriptCommand ParseScriptCommand(string line)
            {
                CpxScriptCommand cmd = new CpxScriptCommand();

                Match m = TimedScriptCommandRegex.Match(line);
                int cmdIdx;
                if (m.Success)
                {
                    cmd.Duration = int.Parse(m.Groups[1].Value);
                    cmdIdx = m.Groups[0].Index + m.Groups[0].Length;
                }
                else
                {
                    cmd.Duration = 0;
                    cmdIdx = 0;
                }
                cmd.Command = UnescapeString(line.Substring(cmdIdx));
                return cmd;
            }

            /// <summary>
            /// Each script section is stored in cfg.Scripts under its own name, and a later section
            /// with the same name overwrites it. Sections named init or idle, in any case, are also
            /// copied into Init.InitScript or Idle.IdleScript.
            /// </summary>
            void ProcessScriptDefinition(IniFileEntry entry)
            {
                switch (entry.EntryType)
                {
                    case IniEntryType.SectionStart:
                        commands = new List<CpxScriptCommand>();
                        break;

                    case IniEntryType.Entry:
                        commands.Add(ParseScriptCommand(entry.Value));
                        break;

                    case IniEntryType.SectionEnd:
                        {
                            CpxEngineScript T = new CpxEngineScript(entry.SectionName, null, commands.ToArray());
                            cfg.Scripts[T.ScriptName] = T;
                            string scriptName = T.ScriptName.ToLowerInvariant();

                            switch (scriptName)
                            {
                                case "init":
                                    cfg.Init.InitScript = T.Commands;
                                    break;
                                case "idle":
                                    cfg.Idle.IdleScript = T.Commands;
                                    break;
                            }
                        }
                        break;
                }
            }

            /// <summary>
            /// Only key/value entries count. Enabled is parsed as a boolean and the other values
            /// are stored as raw strings without validation.
            /// </summary>
            private void ProcessEmvEntry(IniFileEntry entry)
            {
                if (entry.EntryType != IniEntryType.Entry)
                    return;

                string v = entry.Value;
                EMVProperties emv = cfg.B2ConfigObject.EMV;

                switch (entry.Key.ToLowerInvariant())
                {
                    case "enabled":
                        emv.EnableEMV = ParseBool(v);
                        break;
                    case "terminalcapabilities":
                        emv.TerminalCapabilities = v;
                        break;
                    case "additionalterminalcapabilities":
                        emv.AdditionalTerminalCapabilities = v;
                        break;
                    case "countrycode":
                        emv.CountryCode = v;
                        break;
                    case "currencycode":
                        emv.CurrencyCode = v;
                        break;
                    case "terminaltype":
                        emv.TerminalType = v;
                        break;
                }
            }

            /// <summary>
            /// RIDs are upper-cased before the duplicate check, so a000000003 and A000000003 count
            /// as the same RID. SectionEnd is ignored, and currentRid stays set until the next RID
            /// section starts.
            /// </summary>
            private void ProcessRidEntry(IniFileEntry entry)
            {
                switch (entry.EntryType)
                {
                    case IniEntryType.SectionStart:
                        string rid = entry.SectionName.ToUpperInvariant();

                        if (ridCache.ContainsKey(rid))
                            throw new Exception("There is already a definition for RID " + rid);
                        
                        currentRid = new RIDProperties();
                        currentRid.RID = rid;
                        currentRid.AIDList = new List<AIDProperties>();
                        ridCache[rid] = currentRid;
                        cfg.B2ConfigObject.RIDList.Add(currentRid);

                        break;
                    case IniEntryType.Entry:
                        switch (entry.Key.ToLowerInvariant())
                        {
                            case "name": currentRid.Name = entry.Value; 
                                break;
                        }
                        break;
                }
            }

            /// <summary>
            /// Throws for a name absent from cfg.CardTypes, which is recorded as an error for the
            /// BinMap line that used it.
            /// </summary>
            private CardTypeDefinition LookupCardType(string name)
            {
                CardTypeDefinition def;

                if (!cfg.CardTypes.TryGetValue(name, out def))
                    throw new Exception("Unknown CardType: " + name);

                return def;
            }
        }

        #endregion
    }
}
