/*
 * Holds a payment terminal's configuration as a tree of nested property classes that map to XML
 * elements through System.Xml.Serialization attributes. CAKeys and BINRanges are marked XmlIgnore,
 * so XML mapping skips them and other code must fill them. The constructors fill every section and
 * string with non-null defaults, which lets the later checks call Length directly.
 * ValidateConfiguration checks the Terminal, EMV, Contactless, Host, PIN pad, BIN and CA key
 * sections in that order, upper-casing hex fields in place and throwing at the first bad value.
 * The lookup methods scan the RID, AID and BIN lists in order and return the first matching index,
 * or -1.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Xml.Serialization;
using MsrLib;

namespace ZalroNo
{
    /// <summary>
    /// Root of the configuration tree. Validation writes back into its sub-objects: it replaces hex
    /// strings with upper-case copies. Lookups read RIDList and BINRanges by position, so list
    /// order decides which entry wins when several match.
    /// </summary>
    internal class ConfigObject
    {
        [XmlElement("Terminal")]
        public TerminalProperties Terminal { get; set; }

        [XmlElement("Host")]
        public HostProperties Host { get; set; }

        [XmlElement("PINPad")]
        public PINPadProperties PINPad { get; set; }

        [XmlElement("EMV")]
        public EMVProperties EMV { get; set; }

        [XmlElement("Contactless")]
        public ContactlessProperties Contactless { get; set; }

        [XmlElement("Receipt")]
        public ReceiptProperties Receipt { get; set; }

        [XmlElement("CommsAgent")]
        public CommsAgentProperties CommsAgent { get; set; }

        /// <summary>
        /// Because XmlElement sits on a list, each RIDProperties appears as a repeated RID element
        /// directly under the parent, with no wrapping element. When EMV is enabled,
        /// ValidateConfiguration requires at least one entry.
        /// </summary>
        [XmlElement("RID")]
        public List<RIDProperties> RIDList { get; set; }

        /// <summary>
        /// XML mapping skips this list, so something outside this class must load it. With EMV
        /// enabled, validation rejects both a null list and an empty list.
        /// </summary>
        [XmlIgnore]
        public List<CAKey> CAKeys { get; set; }

        /// <summary>
        /// Also skipped by XML mapping. Validation only rejects null here; an empty list passes,
        /// and GetBinRange then returns -1 for every PAN.
        /// </summary>
        [XmlIgnore]
        public List<BINRange> BINRanges { get; set; }

        /// <summary>
        /// Terminal-wide settings. ValidateConfiguration checks only the three entry timeouts in
        /// this class; the other fields are carried as-is.
        /// </summary>
        public class TerminalProperties
        {
            [XmlElement("Name")]
            public string Name { get; set; }
            [XmlElement("Description")]
            public string Description { get; set; }
            [XmlElement("MerchantLanguage")]
            public TxnObject.Language MerchantLanguage { get; set; }
            /// <summary>
            /// Each of the three timeouts is rejected when zero or when 120 or more. The error text
            /// treats the value as seconds, so 119 is the largest value that passes.
            /// </summary>
            [XmlElement("CardEntryTimeout")]
            public int CardEntryTimeout { get; set; }
            [XmlElement("PINEntryTimeout")]
            public int PINEntryTimeout { get; set; }
            [XmlElement("StandardEntryTimeout")]
            public int StandardEntryTimeout { get; set; }
            [XmlElement("MerchantCatCode")]
            public string MerchantCatCode { get; set; }
            /// <summary>
            /// When this flag and EMV.EnableEMV are both true, validation also requires bit 0x10 in
            /// the first byte of EMV.AdditionalTerminalCapabilities.
            /// </summary>
            [XmlElement("EnableDebitCashback")]
            public bool EnableDebitCashback { get; set; }
            [XmlElement("EnableDebitTip")]
            public bool EnableDebitTip { get; set; }
            [XmlElement("BINTableFileName")]
            public string BINTableFileName { get; set; }
            [XmlElement("KeyManagement")]
            public TxnObject.KeyManagement KeyManagement { get; set; }
            [XmlElement("EnableAVSCheck")]
            public bool EnableAVSCheck { get; set; }
            [XmlElement("EnableCVVCheck")]
            public bool EnableCVVCheck { get; set; }
            [XmlElement("EnableBranchTerminal")]
            public bool EnableBranchTerminal { get; set; }
            /// <summary>
            /// Empty strings rather than null mean that code reading these values gets a usable
            /// string even when XML supplies no element for it.
            /// </summary>
            public TerminalProperties()
            {
                Name = "";
                Description = "";
                MerchantCatCode = "";
                BINTableFileName = "";
            }
        }

        /// <summary>
        /// Connection settings for the authorization host. They are validated only when Type is not
        /// "None" and EnableHostSimulate is false.
        /// </summary>
        public class HostProperties
        {
            /// <summary>
            /// The property is named Type but maps to the HType element. Validation compares it to
            /// "None" with ordinary case-sensitive string equality, so "none" does not skip the
            /// host checks.
            /// </summary>
            [XmlElement("HType")]
            public string Type { get; set; }
            [XmlElement("TerminalID")]
            public string TerminalID { get; set; }
            [XmlElement("MerchantID")]
            public string MerchantID { get; set; }
            /// <summary>
            /// Must be greater than zero whenever host checks apply; zero and negative values are
            /// rejected.
            /// </summary>
            [XmlElement("HostTimeout")]
            public int HostTimeout { get; set; }
            [XmlElement("StandinFloorLimit")]
            public int StandinFloorLimit { get; set; }
            [XmlElement("HostIPAddress")]
            public string HostIPAddress { get; set; }
            [XmlElement("HostIPPort")]
            public string HostIPPort { get; set; }
            /// <summary>
            /// When true, HostSSLServer must be non-empty; when false, HostSSLServer is not looked
            /// at.
            /// </summary>
            [XmlElement("EnableSSL")]
            public bool EnableSSL { get; set; }
            [XmlElement("HostSSLServer")]
            public string HostSSLServer { get; set; }
            [XmlElement("EnablePartialAuths")]
            public bool EnablePartialAuths { get; set; }
            [XmlElement("EnableHostSimulate")]
            public bool EnableHostSimulate { get; set; }
            [XmlElement("CAKeyXmlRoot")]
            public string CAKeyXmlRoot { get; set; }

            /// <summary>
            /// The constructor leaves Type unset, so an instance built here without XML has a null
            /// Type. A null Type does not equal "None", so the host checks run for it.
            /// </summary>
            public HostProperties()
            {
                TerminalID = "";
                MerchantID = "";
                HostIPAddress = "";
                HostIPPort = "";
                HostSSLServer = "";
                CAKeyXmlRoot = "";
            }
        }

        /// <summary>
        /// PIN pad device settings. Connection checks are skipped when Type is "None" or
        /// "B2_Generic_PINPad".
        /// </summary>
        public class PINPadProperties
        {
            [XmlElement("PType")]
            public string Type { get; set; }
            /// <summary>
            /// Chooses which fields are checked: SerialPort requires SerialCommPort, Ethernet
            /// requires IPAddress and a nonzero IPPort, and any other value checks neither.
            /// </summary>
            [XmlElement("ConnectionType")]
            public TxnObject.DeviceConnectionType ConnectionType { get; set; }
            [XmlElement("SerialCommPort")]
            public string SerialCommPort { get; set; }
            [XmlElement("IPAddress")]
            public string IPAddress { get; set; }
            [XmlElement("IPPort")]
            public int IPPort { get; set; }
            /// <summary>
            /// Carried as-is; ValidateConfiguration does not read it.
            /// </summary>
            [XmlElement("Use8N1")]
            public bool Use8N1 { get; set; }

            public PINPadProperties()
            {
                SerialCommPort = "";
                IPAddress = "";
            }
        }

        /// <summary>
        /// Contact EMV settings. Every check on them runs only when EnableEMV is true, and that
        /// flag also makes RIDList and CAKeys mandatory.
        /// </summary>
        public class EMVProperties
        {
            [XmlElement("EnableEMV")]
            public bool EnableEMV { get; set; }
            /// <summary>
            /// Validated as exactly 6 hex characters, which is 3 bytes.
            /// </summary>
            [XmlElement("TerminalCapabilities")]
            public string TerminalCapabilities { get; set; }
            /// <summary>
            /// Maps to the AddTerminalCapabilities element. It is validated as exactly 10 hex
            /// characters (5 bytes) before its first byte is tested for the cashback bit.
            /// </summary>
            [XmlElement("AddTerminalCapabilities")]
            public string AdditionalTerminalCapabilities { get; set; }
            [XmlElement("TerminalType")]
            public string TerminalType { get; set; }
            /// <summary>
            /// CountryCode and CurrencyCode must each be exactly three decimal digits. For example,
            /// "124" passes and "12A" fails the digit pattern.
            /// </summary>
            [XmlElement("CountryCode")]
            public string CountryCode { get; set; }
            [XmlElement("CurrencyCode")]
            public string CurrencyCode { get; set; }
            [XmlElement("EnableVisaDebitOptOut")]
            public bool EnableVisaDebitOptOut { get; set; }
            [XmlElement("CAPKFileName")]
            public string CAPKFileName { get; set; }
            public EMVProperties()
            {
                TerminalCapabilities = "";
                AdditionalTerminalCapabilities = "";
                TerminalType = "";
                CountryCode = "";
                CurrencyCode = "";
                CAPKFileName = "";
            }
        }

        /// <summary>
        /// One payment network entry with its applications. RetrieveEmvRidIndex matches RID against
        /// the first 10 characters of a card AID, so a configured RID of any other length never
        /// matches.
        /// </summary>
        public class RIDProperties
        {
            /// <summary>
            /// The RID property maps to the Value element, not to an element named RID.
            /// </summary>
            [XmlElement("Value")]
            public string RID { get; set; }
            [XmlElement("Name")]
            public string Name { get; set; }
            /// <summary>
            /// Items appear as repeated AID elements directly under the RID element. Validation
            /// requires at least one entry per RID when EMV is enabled.
            /// </summary>
            [XmlElement("AID")]
            public List<AIDProperties> AIDList { get; set; }

            public RIDProperties()
            {
                RID = "";
                Name = "";
                AIDList = new List<AIDProperties>();
            }
        }

        /// <summary>
        /// Per-application EMV parameters. RetrieveEmvAidIndex selects one of these by
        /// prefix-matching the card AID against AID.
        /// </summary>
        public class AIDProperties
        {
            [XmlElement("Value")]
            public string AID { get; set; }
            [XmlElement("Name")]
            public string Name { get; set; }
            /// <summary>
            /// Defaults to Credit through the constructor when the XML omits it.
            /// </summary>
            [XmlElement("CardType")]
            public TxnObject.TxnClass CardType { get; set; }
            [XmlElement("EnablePartialSelection")]
            public bool EnablePartialSelection { get; set; }
            [XmlElement("EnableFallback")]
            public bool EnableFallback { get; set; }
            [XmlElement("EnablePANExpiryValidation")]
            public bool EnablePANExpiryValidation { get; set; }
            /// <summary>
            /// Validation upper-cases this value and requires exactly 4 characters; there is no hex
            /// pattern check here, unlike the contactless AppVersion fields.
            /// </summary>
            [XmlElement("AppVersion")]
            public string AppVersion { get; set; }
            [XmlElement("TargetPercentage")]
            public int TargetPercentage { get; set; }
            [XmlElement("MaxTargetPercentage")]
            public int MaxTargetPercentage { get; set; }
            [XmlElement("Threshold")]
            public int Threshold { get; set; }
            [XmlElement("FloorLimit")]
            public int FloorLimit { get; set; }
            /// <summary>
            /// TACDefault, TACDenial and TACOnline must each be exactly 10 hex characters (5 bytes)
            /// after upper-casing.
            /// </summary>
            [XmlElement("TACDefault")]
            public string TACDefault { get; set; }
            [XmlElement("TACDenial")]
            public string TACDenial { get; set; }
            [XmlElement("TACOnline")]
            public string TACOnline { get; set; }
            /// <summary>
            /// DefaultTDOL and DefaultDDOL are optional. When non-empty they must be hex, but no
            /// length is enforced, so "9F02" and an odd-length "9F0" both pass.
            /// </summary>
            [XmlElement("DefaultTDOL")]
            public string DefaultTDOL { get; set; }
            [XmlElement("DefaultDDOL")]
            public string DefaultDDOL { get; set; }
            /// <summary>
            /// Optional. When present it follows the TAC rule of exactly 10 hex characters; an
            /// empty value skips the check.
            /// </summary>
            [XmlElement("StandinActionCode")]
            public string StandinActionCode { get; set; }

            public AIDProperties()
            {
                AID = "";
                Name = "";
                CardType = TxnObject.TxnClass.Credit;
                AppVersion = "";
                TACDefault = "";
                TACDenial = "";
                TACOnline = "";
                DefaultTDOL = "";
                DefaultDDOL = "";
                StandinActionCode = "";
            }

            /// <summary>
            /// MemberwiseClone makes a shallow copy. Every field here is a string, enum, bool or
            /// int, and strings are immutable, so assigning a new value on the clone does not
            /// change the original.
            /// </summary>
            public AIDProperties Clone()
            {
                return (AIDProperties)MemberwiseClone();
            }
        }

        /// <summary>
        /// Contactless reader settings. All of its checks are skipped when ContactlessSupport is
        /// None.
        /// </summary>
        public class ContactlessProperties
        {
            /// <summary>
            /// None skips every contactless check, and Reader also requires SerialCommPort. Any
            /// other non-None value runs the capability and brand checks without the port check.
            /// </summary>
            [XmlElement("ContactlessSupport")]
            public TxnObject.ContactlessSupportType ContactlessSupport { get; set; }
            [XmlElement("RType")]
            public string Type { get; set; }
            [XmlElement("SerialCommPort")]
            public string SerialCommPort { get; set; }
            /// <summary>
            /// These capability strings are validated the same way as the EMV ones (6 and 10 hex
            /// characters), but whenever contactless is on, whether or not contact EMV is enabled.
            /// </summary>
            [XmlElement("TerminalCapabilities")]
            public string TerminalCapabilities { get; set; }
            [XmlElement("AddTerminalCapabilities")]
            public string AddTerminalCapabilities { get; set; }
            [XmlElement("MSRContactlessCVMRequiredLimit")]
            public int MSRContactlessCVMRequiredLimit { get; set; }

            /// <summary>
            /// These four brand settings are public fields without attributes, so XML mapping uses
            /// the field names as element names.
            /// </summary>
            public VisaContactlessProperties Visa;
            public MasterCardContactlessProperties MasterCard;
            public InteracContactlessProperties Interac;
            public AmexContactlessProperties Amex;

            /// <summary>
            /// Creates all four brand objects. ConfigObject's constructor later replaces Visa,
            /// MasterCard and Interac, so only Amex keeps the instance made here.
            /// </summary>
            public ContactlessProperties()
            {
                SerialCommPort = "";
                TerminalCapabilities = "";
                AddTerminalCapabilities = "";

                Visa = new VisaContactlessProperties();
                MasterCard = new MasterCardContactlessProperties();
                Interac = new InteracContactlessProperties();
                Amex = new AmexContactlessProperties();
            }
        }

        /// <summary>
        /// ValidateConfiguration checks none of these Visa fields.
        /// </summary>
        public class VisaContactlessProperties
        {
            [XmlElement("EnableMSD")]
            public bool EnableMSD { get; set; }
            [XmlElement("EnableqVSDC")]
            public bool EnableqVSDC { get; set; }
            [XmlElement("ContactlessTransactionLimit")]
            public int ContactlessTransactionLimit { get; set; }
            [XmlElement("CVMRequiredLimit")]
            public int CVMRequiredLimit { get; set; }
            [XmlElement("OfflineFloorLimit")]
            public int OfflineFloorLimit { get; set; }
            [XmlElement("EnableConsumerDeviceCVM")]
            public bool EnableConsumerDeviceCVM { get; set; }
        }

        /// <summary>
        /// The TAC and AppVersion fields are checked only when EnableMChip is true. EnableMStripe
        /// alone triggers no checks.
        /// </summary>
        public class MasterCardContactlessProperties
        {
            [XmlElement("EnableMStripe")]
            public bool EnableMStripe { get; set; }
            [XmlElement("EnableMChip")]
            public bool EnableMChip { get; set; }
            [XmlElement("ContactlessTransactionLimit")]
            public int ContactlessTransactionLimit { get; set; }
            [XmlElement("CVMRequiredLimit")]
            public int CVMRequiredLimit { get; set; }
            [XmlElement("OfflineFloorLimit")]
            public int OfflineFloorLimit { get; set; }
            [XmlElement("AppVersion")]
            public string AppVersion { get; set; }
            [XmlElement("TACDefault")]
            public string TACDefault { get; set; }
            [XmlElement("TACDenial")]
            public string TACDenial { get; set; }
            [XmlElement("TACOnline")]
            public string TACOnline { get; set; }

            public MasterCardContactlessProperties()
            {
                AppVersion = "";
                TACDefault = "";
                TACDenial = "";
                TACOnline = "";
            }
        }

        /// <summary>
        /// Validation runs only when EnableFlash is true. It checks TACs (10 hex characters),
        /// AppVersion (4 hex), MerchantTypeIndicator in the range 1 to 5, TerminalOptionStatus (4
        /// hex) and TerminalTransactionInformation (6 hex).
        /// </summary>
        public class InteracContactlessProperties
        {
            [XmlElement("EnableFlash")]
            public bool EnableFlash { get; set; }
            [XmlElement("ContactlessTransactionLimit")]
            public int ContactlessTransactionLimit { get; set; }
            [XmlElement("ReceiptRequiredLimit")]
            public int ReceiptRequiredLimit { get; set; }
            [XmlElement("OfflineFloorLimit")]
            public int OfflineFloorLimit { get; set; }
            [XmlElement("AppVersion")]
            public string AppVersion { get; set; }
            [XmlElement("TACDefault")]
            public string TACDefault { get; set; }
            [XmlElement("TACDenial")]
            public string TACDenial { get; set; }
            [XmlElement("TACOnline")]
            public string TACOnline { get; set; }
            [XmlElement("MerchantTypeIndicator")]
            public int MerchantTypeIndicator { get; set; }
            [XmlElement("TerminalOptionStatus")]
            public string TerminalOptionStatus { get; set; }
            [XmlElement("TerminalTransactionInformation")]
            public string TerminalTransactionInformation { get; set; }

            public InteracContactlessProperties()
            {
                AppVersion = "";
                TACDefault = "";
                TACDenial = "";
                TACOnline = "";
                TerminalOptionStatus = "";
                TerminalTransactionInformation = "";
            }
        }

        /// <summary>
        /// The AppVersion and TAC checks run only when EnableExpressPayEMV is true.
        /// EnableExpressPayMSD does not trigger them.
        /// </summary>
        public class AmexContactlessProperties
        {
            [XmlElement("EnableExpressPayMSD")]
            public bool EnableExpressPayMSD { get; set; }
            [XmlElement("EnableExpressPayEMV")]
            public bool EnableExpressPayEMV { get; set; }
            [XmlElement("ContactlessTransactionLimit")]
            public int ContactlessTransactionLimit { get; set; }
            [XmlElement("CVMRequiredLimit")]
            public int CVMRequiredLimit { get; set; }
            [XmlElement("OfflineFloorLimit")]
            public int OfflineFloorLimit { get; set; }
            [XmlElement("AppVersion")]
            public string AppVersion { get; set; }
            [XmlElement("TACDefault")]
            public string TACDefault { get; set; }
            [XmlElement("TACDenial")]
            public string TACDenial { get; set; }
            [XmlElement("TACOnline")]
            public string TACOnline { get; set; }

            public AmexContactlessProperties()
            {
                AppVersion = "";
                TACDefault = "";
                TACDenial = "";
                TACOnline = "";
            }
        }

        /// <summary>
        /// Receipt text fields. Validation does not check them; the constructor only makes them
        /// non-null.
        /// </summary>
        public class ReceiptProperties
        {
            [XmlElement("MerchantName")]
            public string MerchantName { get; set; }
            [XmlElement("HeaderLine1")]
            public string HeaderLine1 { get; set; }
            [XmlElement("HeaderLine2")]
            public string HeaderLine2 { get; set; }
            [XmlElement("HeaderLine3")]
            public string HeaderLine3 { get; set; }
            [XmlElement("TrailerLine1")]
            public string TrailerLine1 { get; set; }
            [XmlElement("TrailerLine2")]
            public string TrailerLine2 { get; set; }

            public ReceiptProperties()
            {
                MerchantName = "";
                HeaderLine1 = "";
                HeaderLine2 = "";
                HeaderLine3 = "";
                TrailerLine1 = "";
                TrailerLine2 = "";
            }
        }

        /// <summary>
        /// Validation does not check any field here.
        /// </summary>
        public class CommsAgentProperties
        {
            [XmlElement("EnableCommsAgent")]
            public bool EnableCommsAgent { get; set; }
            [XmlElement("IPAddress")]
            public string IPAddress { get; set; }
            [XmlElement("PINPadIPPort")]
            public int PINPadIPPort { get; set; }
            [XmlElement("ReaderIPPort")]
            public int ReaderIPPort { get; set; }

            public CommsAgentProperties()
            {
                EnableCommsAgent = false;
                IPAddress = "";
            }
        }

        /// <summary>
        /// One BIN range. GetBinRange compares the first six PAN characters to Low and High as
        /// ordinal strings. Low and High therefore order like numbers only when they are digit
        /// strings of that same length.
        /// </summary>
        public class BINRange
        {
            [XmlElement("Name")]
            public string Name { get; set; }
            [XmlElement("CardBrand")]
            public TxnObject.CardBrand CardBrand { get; set; }
            [XmlElement("CardType")]
            public TxnObject.TxnClass CardType { get; set; }
            /// <summary>
            /// For example, Low "400000" with High "499999" covers every PAN starting with 4,
            /// because both ends are inclusive.
            /// </summary>
            [XmlElement("Low")]
            public string Low { get; set; }
            [XmlElement("High")]
            public string High { get; set; }
            [XmlElement("MinPANLength")]
            public int MinPANLength { get; set; }
            [XmlElement("MaxPANLength")]
            public int MaxPANLength { get; set; }
            [XmlElement("EnableMod10Check")]
            public bool EnableMod10Check { get; set; }
            [XmlElement("EnableExpiryDateCheck")]
            public bool EnableExpiryDateCheck { get; set; }
            [XmlElement("EnableAVSCheck")]
            public bool EnableAVSCheck { get; set; }
            [XmlElement("EnableCVVCheck")]
            public bool EnableCVVCheck { get; set; }

            public BINRange()
            {
                Name = "";
                CardType = TxnObject.TxnClass.Credit;
                Low = "";
                High = "";
            }
        }

        /// <summary>
        /// One certificate authority public key. Validation requires RID, Modulus, Exponent and
        /// Hash to be non-empty hex after upper-casing. ExpiryDate is optional, and Index is not
        /// checked.
        /// </summary>
        public class CAKey
        {
            [XmlElement("RID")]
            public string RID { get; set; }
            [XmlElement("Index")]
            public string Index { get; set; }
            [XmlElement("Modulus")]
            public string Modulus { get; set; }
            [XmlElement("Exponent")]
            public string Exponent { get; set; }
            [XmlElement("Hash")]
            public string Hash { get; set; }
            [XmlElement("ExpiryDate")]
            public string ExpiryDate { get; set; }

            public CAKey()
            {
                RID = "";
                Index = "";
                Modulus = "";
                Exponent = "";
                Hash = "";
                ExpiryDate = "";
            }
        }

        /// <summary>
        /// Every section object and list starts non-null, so a freshly built instance can be passed
        /// to validation and lookups without null checks. RIDList and BINRanges start empty.
        /// </summary>
        public ConfigObject()
        {
            Terminal = new TerminalProperties();
            Host = new HostProperties();
            PINPad = new PINPadProperties();
            Receipt = new ReceiptProperties();
            BINRanges = new List<BINRange>();
            EMV = new EMVProperties();
            Contactless = new ContactlessProperties();
            // These three assignments replace brand objects that the ContactlessProperties
            // constructor already created; Amex is not reassigned here.
            Contactless.Visa = new VisaContactlessProperties();
            Contactless.MasterCard = new MasterCardContactlessProperties();
            Contactless.Interac = new InteracContactlessProperties();

            RIDList = new List<RIDProperties>();
            CAKeys = new List<CAKey>();

            CommsAgent = new CommsAgentProperties();
        }

        /// <summary>
        /// Throws PTxEException with a field-specific message at the first rule broken, and
        /// otherwise returns true, so a false result never comes back. Calling it rewrites hex
        /// fields to upper case, so the object changes even when validation fails partway.
        /// </summary>
        public bool ValidateConfiguration()
        {
            // The pattern allows only upper-case hex digits and needs at least one character. That
            // is why each field is upper-cased before matching: "e0f8c8" would fail as typed but
            // passes as "E0F8C8".
            Regex hexPattern = new Regex(@"^[A-F0-9]+$");
            // Used only for the EMV country and currency codes.
            Regex numericPattern = new Regex(@"^[0-9]+$");
            // Each entry timeout must be strictly below this value.
            const int MAX_TIMEOUT = 120; // 2 minutes

            // Terminal properties
            if (Terminal.CardEntryTimeout == 0)
                throw new PTxEException("CardEntryTimeout has an invalid value");

            // The test is >=, so exactly 120 is rejected while 119 passes.
            if (Terminal.CardEntryTimeout >= MAX_TIMEOUT)
                throw new PTxEException("CardEntryTimeout must be less than " + MAX_TIMEOUT.ToString() + " (seconds)");

            if (Terminal.StandardEntryTimeout == 0)
                throw new PTxEException("StandardEntryTimeout has an invalid value");

            if (Terminal.StandardEntryTimeout >= MAX_TIMEOUT)
                throw new PTxEException("StandardEntryTimeout must be less than " + MAX_TIMEOUT.ToString() + " (seconds)");

            if (Terminal.PINEntryTimeout == 0)
                throw new PTxEException("PINEntryTimeout has an invalid value");

            if (Terminal.PINEntryTimeout >= MAX_TIMEOUT)
                throw new PTxEException("PINEntryTimeout must be less than " + MAX_TIMEOUT.ToString() + " (seconds)");

            // EMV
            if (EMV == null) throw new PTxEException("EMV Object is null");
            // None of the EMV, RID or AID checks run when contact EMV is disabled. The CA key
            // checks further down use the same flag.
            if (EMV.EnableEMV)
            {
                // The upper-cased value is written back before checking, so later readers of the
                // field see the normalized form.
                EMV.TerminalCapabilities = EMV.TerminalCapabilities.ToUpper(CultureInfo.InvariantCulture);
                // For example, "E0F8C8" has 6 characters and passes, while "E0F8" fails here
                // before the hex check runs.
                if (EMV.TerminalCapabilities.Length != 6) throw new PTxEException("EMV TerminalCapabilities field is incorrect length");
                if (!hexPattern.IsMatch(EMV.TerminalCapabilities)) throw new PTxEException("EMV TerminalCapabilities field has invalid character(s)");

                EMV.AdditionalTerminalCapabilities = EMV.AdditionalTerminalCapabilities.ToUpper(CultureInfo.InvariantCulture);
                // Requiring exactly 10 hex characters means the value converted to bytes just
                // below is 5 whole bytes, so a first byte exists to test.
                if (EMV.AdditionalTerminalCapabilities.Length != 10) throw new PTxEException("EMV AdditionalTerminalCapabilities field is incorrect length");
                if (!hexPattern.IsMatch(EMV.AdditionalTerminalCapabilities)) throw new PTxEException("EMV AdditionalTerminalCapabilities field has invalid character(s)");

                // This runs only after the length and hex checks above. It takes the first element
                // returned by HexUtil.HexToBytes and requires bit 0x10 to be set when
                // debit cashback is on. For example, a first byte of 0x70 passes and 0x60 fails.
                if (Terminal.EnableDebitCashback && (HexUtil.HexToBytes(EMV.AdditionalTerminalCapabilities)[0] & 0x10) == 0)
                    throw new PTxEException("EMV AdditionalTerminalCapabilities field does not support Debit Cashback");

                if (EMV.CountryCode.Length != 3) throw new PTxEException("EMV CountryCode field is incorrect length");
                if (!numericPattern.IsMatch(EMV.CountryCode)) throw new PTxEException("EMV CountryCode field has invalid character(s)");

                if (EMV.CurrencyCode.Length != 3) throw new PTxEException("EMV CurrencyCode field is incorrect length");
                if (!numericPattern.IsMatch(EMV.CurrencyCode)) throw new PTxEException("EMV CurrencyCode field has invalid character(s)");

                // An EMV-enabled configuration with no RIDs is rejected, because RID and AID
                // lookups would otherwise always miss.
                if (RIDList.Count == 0) throw new PTxEException("No EMV RIDs are defined");
                foreach (RIDProperties rid in RIDList)
                {
                    // Only emptiness is tested here; the RID's length and characters are not
                    // checked.
                    if (rid.RID.Length == 0) throw new PTxEException("RID field is empty");
                    if (rid.AIDList.Count == 0) throw new PTxEException("No EMV AIDs are defined for RID " + rid.RID);
                    foreach (AIDProperties aid in rid.AIDList)
                    {
                        // AID error messages begin with aid.Name, so the Name field tells the
                        // operator which application failed.
                        if (aid.AID.Length == 0) throw new PTxEException(aid.Name + " AID field is empty");

                        // Upper-casing happens before the length test, so a value such as "008c"
                        // passes as "008C".
                        aid.AppVersion = aid.AppVersion.ToUpper(CultureInfo.InvariantCulture);
                        if (aid.AppVersion.Length != 4) throw new PTxEException(aid.Name + " AppVersion field is incorrect length");

                        aid.TACDefault = aid.TACDefault.ToUpper(CultureInfo.InvariantCulture);
                        // The length test comes before the hex test, so a 9-character value is
                        // reported as the wrong length even if its characters are valid.
                        if (aid.TACDefault.Length != 10) throw new PTxEException(aid.Name + " TACDefault field is incorrect length");
                        if (!hexPattern.IsMatch(aid.TACDefault)) throw new PTxEException(aid.Name + " TACDefault field has invalid character(s)");

                        aid.TACDenial = aid.TACDenial.ToUpper(CultureInfo.InvariantCulture);
                        if (aid.TACDenial.Length != 10) throw new PTxEException(aid.Name + " TACDenial field is incorrect length");
                        if (!hexPattern.IsMatch(aid.TACDenial)) throw new PTxEException(aid.Name + " TACDenial field has invalid character(s)");

                        aid.TACOnline = aid.TACOnline.ToUpper(CultureInfo.InvariantCulture);
                        if (aid.TACOnline.Length != 10) throw new PTxEException(aid.Name + " TACOnline field is incorrect length");
                        if (!hexPattern.IsMatch(aid.TACOnline)) throw new PTxEException(aid.Name + " TACOnline field has invalid character(s)");

                        // An empty TDOL skips the check and keeps its empty value.
                        if (aid.DefaultTDOL.Length > 0)
                        {
                            aid.DefaultTDOL = aid.DefaultTDOL.ToUpper(CultureInfo.InvariantCulture);
                            if (!hexPattern.IsMatch(aid.DefaultTDOL)) throw new PTxEException(aid.Name + " DefaultTDOL field has invalid character(s)");
                        }

                        if (aid.DefaultDDOL.Length > 0)
                        {
                            aid.DefaultDDOL = aid.DefaultDDOL.ToUpper(CultureInfo.InvariantCulture);
                            if (!hexPattern.IsMatch(aid.DefaultDDOL)) throw new PTxEException(aid.Name + " DefaultDDOL field has invalid character(s)");
                        }

                        if (aid.StandinActionCode.Length > 0)
                        {
                            aid.StandinActionCode = aid.StandinActionCode.ToUpper(CultureInfo.InvariantCulture);
                            if (aid.StandinActionCode.Length != 10) throw new PTxEException(aid.Name + " StandinActionCode field is incorrect length");
                            if (!hexPattern.IsMatch(aid.StandinActionCode)) throw new PTxEException(aid.Name + " StandinActionCode field has invalid character(s)");
                        }
                    }
                }
            }

            // Contactless
            if (Contactless.ContactlessSupport != TxnObject.ContactlessSupportType.None)
            {
                // Only Reader mode needs a serial port here; the port is checked for both null and
                // empty.
                if (Contactless.ContactlessSupport == TxnObject.ContactlessSupportType.Reader)
                {
                    if (Contactless.SerialCommPort == null || Contactless.SerialCommPort.Length == 0)
                        throw new PTxEException("Contactless Reader SerialCommPort field is empty");
                }

                // The same capability lengths as contact EMV (6 and 10 hex characters) are
                // enforced here independently of EMV.EnableEMV.
                Contactless.TerminalCapabilities = Contactless.TerminalCapabilities.ToUpper(CultureInfo.InvariantCulture);
                if (Contactless.TerminalCapabilities.Length != 6) throw new PTxEException("Contactless TerminalCapabilities field is incorrect length");
                if (!hexPattern.IsMatch(Contactless.TerminalCapabilities)) throw new PTxEException("Contactless TerminalCapabilities field has invalid character(s)");

                Contactless.AddTerminalCapabilities = Contactless.AddTerminalCapabilities.ToUpper(CultureInfo.InvariantCulture);
                if (Contactless.AddTerminalCapabilities.Length != 10) throw new PTxEException("Contactless AddTerminalCapabilities field is incorrect length");
                if (!hexPattern.IsMatch(Contactless.AddTerminalCapabilities)) throw new PTxEException("Contactless AddTerminalCapabilities field has invalid character(s)");

                // EnableMChip gates all MasterCard checks, so TAC strings left empty pass while it
                // is off.
                if (Contactless.MasterCard.EnableMChip)
                {
                    Contactless.MasterCard.TACDefault = Contactless.MasterCard.TACDefault.ToUpper(CultureInfo.InvariantCulture);
                    if (Contactless.MasterCard.TACDefault.Length != 10) throw new PTxEException("Contactless MasterCard TACDefault field is incorrect length");
                    if (!hexPattern.IsMatch(Contactless.MasterCard.TACDefault)) throw new PTxEException("Contactless MasterCard TACDefault field has invalid character(s)");

                    Contactless.MasterCard.TACDenial = Contactless.MasterCard.TACDenial.ToUpper(CultureInfo.InvariantCulture);
                    if (Contactless.MasterCard.TACDenial.Length != 10) throw new PTxEException("Contactless MasterCard TACDenial field is incorrect length");
                    if (!hexPattern.IsMatch(Contactless.MasterCard.TACDenial)) throw new PTxEException("Contactless MasterCard TACDenial field has invalid character(s)");

                    Contactless.MasterCard.TACOnline = Contactless.MasterCard.TACOnline.ToUpper(CultureInfo.InvariantCulture);
                    if (Contactless.MasterCard.TACOnline.Length != 10) throw new PTxEException("Contactless MasterCard TACOnline field is incorrect length");
                    if (!hexPattern.IsMatch(Contactless.MasterCard.TACOnline)) throw new PTxEException("Contactless MasterCard TACOnline field has invalid character(s)");

                    // Unlike the contact AID AppVersion, this value must also be hex.
                    Contactless.MasterCard.AppVersion = Contactless.MasterCard.AppVersion.ToUpper(CultureInfo.InvariantCulture);
                    if (Contactless.MasterCard.AppVersion.Length != 4) throw new PTxEException("Contactless MasterCard AppVersion field is incorrect length");
                    if (!hexPattern.IsMatch(Contactless.MasterCard.AppVersion)) throw new PTxEException("Contactless MasterCard AppVersion field has invalid character(s)");
                }

                if (Contactless.Interac.EnableFlash)
                {
                    Contactless.Interac.TACDefault = Contactless.Interac.TACDefault.ToUpper(CultureInfo.InvariantCulture);
                    if (Contactless.Interac.TACDefault.Length != 10) throw new PTxEException("Contactless Interac TACDefault field is incorrect length");
                    if (!hexPattern.IsMatch(Contactless.Interac.TACDefault)) throw new PTxEException("Contactless Interac TACDefault field has invalid character(s)");

                    Contactless.Interac.TACDenial = Contactless.Interac.TACDenial.ToUpper(CultureInfo.InvariantCulture);
                    if (Contactless.Interac.TACDenial.Length != 10) throw new PTxEException("Contactless Interac TACDenial field is incorrect length");
                    if (!hexPattern.IsMatch(Contactless.Interac.TACDenial)) throw new PTxEException("Contactless Interac TACDenial field has invalid character(s)");

                    Contactless.Interac.TACOnline = Contactless.Interac.TACOnline.ToUpper(CultureInfo.InvariantCulture);
                    if (Contactless.Interac.TACOnline.Length != 10) throw new PTxEException("Contactless Interac TACOnline field is incorrect length");
                    if (!hexPattern.IsMatch(Contactless.Interac.TACOnline)) throw new PTxEException("Contactless Interac TACOnline field has invalid character(s)");

                    Contactless.Interac.AppVersion = Contactless.Interac.AppVersion.ToUpper(CultureInfo.InvariantCulture);
                    if (Contactless.Interac.AppVersion.Length != 4) throw new PTxEException("Contactless Interac AppVersion field is incorrect length");
                    if (!hexPattern.IsMatch(Contactless.Interac.AppVersion)) throw new PTxEException("Contactless Interac AppVersion field has invalid character(s)");
                    // The bounds are inclusive: values 1 through 5 pass, and 0 or 6 is rejected.
                    if (Contactless.Interac.MerchantTypeIndicator < 1 || Contactless.Interac.MerchantTypeIndicator > 5) throw new PTxEException("Contactless Interac MerchantTypeIndicator contains an invalid value");

                    Contactless.Interac.TerminalOptionStatus = Contactless.Interac.TerminalOptionStatus.ToUpper(CultureInfo.InvariantCulture);
                    // TerminalOptionStatus needs 4 hex characters (2 bytes) and
                    // TerminalTransactionInformation needs 6 (3 bytes).
                    if (Contactless.Interac.TerminalOptionStatus.Length != 4) throw new PTxEException("Contactless Interac TerminalOptionStatus field is incorrect length");
                    if (!hexPattern.IsMatch(Contactless.Interac.TerminalOptionStatus)) throw new PTxEException("Contactless Interac TerminalOptionStatus field has invalid character(s)");

                    Contactless.Interac.TerminalTransactionInformation = Contactless.Interac.TerminalTransactionInformation.ToUpper(CultureInfo.InvariantCulture);
                    if (Contactless.Interac.TerminalTransactionInformation.Length != 6) throw new PTxEException("Contactless Interac TerminalTransactionInformation field is incorrect length");
                    if (!hexPattern.IsMatch(Contactless.Interac.TerminalTransactionInformation)) throw new PTxEException("Contactless Interac TerminalTransactionInformation field has invalid character(s)");
                }

                // Amex checks run only for EnableExpressPayEMV; EnableExpressPayMSD alone does not
                // trigger them.
                if (Contactless.Amex.EnableExpressPayEMV)
                {
                    Contactless.Amex.AppVersion = Contactless.Amex.AppVersion.ToUpper(CultureInfo.InvariantCulture);
                    if (Contactless.Amex.AppVersion.Length != 4) throw new PTxEException("Contactless Amex AppVersion field is incorrect length");
                    if (!hexPattern.IsMatch(Contactless.Amex.AppVersion)) throw new PTxEException("Contactless Amex AppVersion field has invalid character(s)");

                    Contactless.Amex.TACDefault = Contactless.Amex.TACDefault.ToUpper(CultureInfo.InvariantCulture);
                    if (Contactless.Amex.TACDefault.Length != 10) throw new PTxEException("Contactless Amex TACDefault field is incorrect length");
                    if (!hexPattern.IsMatch(Contactless.Amex.TACDefault)) throw new PTxEException("Contactless Amex TACDefault field has invalid character(s)");

                    Contactless.Amex.TACDenial = Contactless.Amex.TACDenial.ToUpper(CultureInfo.InvariantCulture);
                    if (Contactless.Amex.TACDenial.Length != 10) throw new PTxEException("Contactless Amex TACDenial field is incorrect length");
                    if (!hexPattern.IsMatch(Contactless.Amex.TACDenial)) throw new PTxEException("Contactless Amex TACDenial field has invalid character(s)");

                    Contactless.Amex.TACOnline = Contactless.Amex.TACOnline.ToUpper(CultureInfo.InvariantCulture);
                    if (Contactless.Amex.TACOnline.Length != 10) throw new PTxEException("Contactless Amex TACOnline field is incorrect length");
                    if (!hexPattern.IsMatch(Contactless.Amex.TACOnline)) throw new PTxEException("Contactless Amex TACOnline field has invalid character(s)");
                }
            }

            // Host
            if ((Host.Type != "None") && (!Host.EnableHostSimulate))
            {
                // The host checks are skipped when Type is "None" or when host simulation is on.
                // Otherwise a nonzero positive timeout and an IP address are required; the port is
                // not checked.
                if (Host.HostTimeout <= 0) throw new PTxEException("Host Timeout value must be > 0");

                if (Host.HostIPAddress.Length == 0)
                    throw new PTxEException("Host HostIPAddress field is empty");

                // The SSL server name is required only when SSL is enabled.
                if (Host.EnableSSL && (Host.HostSSLServer.Length == 0))
                    throw new PTxEException("Host HostSSLServer field is empty");
            }

            // PIN Pad
            if (PINPad.Type != "None" && PINPad.Type != "B2_Generic_PINPad")
            {
                // A connection type other than SerialPort or Ethernet checks nothing for this PIN
                // pad.
                if (PINPad.ConnectionType == TxnObject.DeviceConnectionType.SerialPort)
                {
                    if (PINPad.SerialCommPort == null || PINPad.SerialCommPort.Length == 0)
                        throw new PTxEException("PINPad SerialCommPort field is empty");
                }
                else if (PINPad.ConnectionType == TxnObject.DeviceConnectionType.Ethernet)
                {
                    if (PINPad.IPAddress.Length == 0)
                        throw new PTxEException("PINPad IPAddress field is empty");

                    // Only zero is rejected; other port values are not range-checked.
                    if (PINPad.IPPort == 0)
                        throw new PTxEException("PINPad IPPort field is invalid");
                }
            }

            // BIN Range Table
            if (BINRanges == null) throw new PTxEException("BINRange Table is null");

            // CAPK Table
            if (EMV.EnableEMV)
            {
                // CA keys are required only for contact EMV, and the earlier EMV null check
                // ensures EMV is non-null at this point. An empty list gets an operator-facing
                // message from Message instead of a fixed string.
                if (CAKeys == null) throw new PTxEException("CAPK Table is null");
                if (CAKeys.Count == 0) throw new PTxEException(Message.GetOperatorText(Message.OperatorMessageID.CAPK_LIST_EMPTY));

                foreach (CAKey key in CAKeys)
                {
                    // Each key field is emptiness-checked before the hex check so an empty value
                    // gets its own message. The hex pattern would reject an empty value too, but
                    // with the less specific wording.
                    key.RID = key.RID.ToUpper(CultureInfo.InvariantCulture);
                    if (key.RID.Length == 0) throw new PTxEException("CAPK RID field is empty");
                    if (!hexPattern.IsMatch(key.RID)) throw new PTxEException(key.RID + " CAPK RID field has invalid character(s)");

                    key.Modulus = key.Modulus.ToUpper(CultureInfo.InvariantCulture);
                    if (key.Modulus.Length == 0) throw new PTxEException(key.RID + " CAPK Modulus field is empty");
                    if (!hexPattern.IsMatch(key.Modulus)) throw new PTxEException("CAPK Modulus field has invalid character(s)");

                    key.Exponent = key.Exponent.ToUpper(CultureInfo.InvariantCulture);
                    if (key.Exponent.Length == 0) throw new PTxEException(key.RID + " CAPK Exponent field is empty");
                    if (!hexPattern.IsMatch(key.Exponent)) throw new PTxEException("CAPK Exponent field has invalid character(s)");

                    key.Hash = key.Hash.ToUpper(CultureInfo.InvariantCulture);
                    if (key.Hash.Length == 0) throw new PTxEException(key.RID + " CAPK Hash field is empty");
                    if (!hexPattern.IsMatch(key.Hash)) throw new PTxEException("CAPK Hash field has invalid character(s)");

                    // ExpiryDate is optional: an empty value skips validation, and a present one
                    // must be hex.
                    if (key.ExpiryDate.Length > 0)
                    {
                        key.ExpiryDate = key.ExpiryDate.ToUpper(CultureInfo.InvariantCulture);
                        if (key.ExpiryDate.Length == 0) throw new PTxEException(key.RID + " CAPK ExpiryDate field is empty");
                        if (!hexPattern.IsMatch(key.ExpiryDate)) throw new PTxEException("CAPK ExpiryDate field has invalid character(s)");
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Compares each configured RID for exact, case-sensitive equality with the first 10
        /// characters of the card AID. The argument must be non-null and at least 10 characters
        /// long, or Substring throws. For example, a card AID "A0000000031010" is compared as
        /// "A000000003". The first matching index is returned, and -1 means not found.
        /// </summary>
        public int RetrieveEmvRidIndex(string rid)
        {
            for (int i = 0; i < RIDList.Count; i++)
            {
                if (RIDList[i].RID == rid.Substring(0, 10))
                {
                    return i;
                }
            }

            // Not Found
            return -1;
        }

        /// <summary>
        /// ridIndex must be a valid index into RIDList, such as a non-negative result of
        /// RetrieveEmvRidIndex; passing -1 throws. The aid argument must be non-null. The result
        /// indexes that RID's AIDList, and -1 means not found.
        /// </summary>
        public int RetrieveEmvAidIndex(int ridIndex, string aid)
        {
            for (int i = 0; i < RIDList[ridIndex].AIDList.Count; i++)
            {
                // This is a prefix match whose length comes from the configured AID. A configured
                // "A0000000031010" matches a card AID "A0000000031010" followed by any suffix. If
                // the card AID is shorter than the configured AID, that entry is skipped. The first
                // match wins, so a shorter AID listed earlier hides longer ones.
                if (aid.Length >= RIDList[ridIndex].AIDList[i].AID.Length &&
                    RIDList[ridIndex].AIDList[i].AID == aid.Substring(0, RIDList[ridIndex].AIDList[i].AID.Length))
                {
                    return i;
                }
            }

            // Not Found
            return -1;
        }

        /// <summary>
        /// Finds the first BIN range whose inclusive Low to High span contains the PAN's first six
        /// characters. It returns -1 when BINRanges is null or no range matches.
        /// </summary>
        public int GetBinRange(string pan)
        {
            // The PAN must have at least 6 characters, or Substring throws before the null check
            // on BINRanges runs.
            string panPrefix = pan.Substring(0, 6);

            if (BINRanges != null)
            {
                for (int i = 0; i < BINRanges.Count; i++)
                {
                    // Ordinal comparison works character by character. With prefix "451234", Low
                    // "400000" and High "499999": the first characters are equal, then '5' is
                    // above '0' and below '9', so the prefix is in range and index i is returned.
                    // Overlapping ranges resolve to the one listed first.
                    if (string.Compare(panPrefix, BINRanges[i].Low, StringComparison.Ordinal) >= 0 &&
                        string.Compare(panPrefix, BINRanges[i].High, StringComparison.Ordinal) <= 0)
                    {
                        return i;
                    }
                }
            }

            // Not Found
            return -1;
        }

        /// <summary>
        /// This method retrieves the BIN index from the conifg for the card brand specified.
        /// This is a simple linear search of the list populated from the config file,
        /// and will return the position of the first match.
        /// </summary>
        /// <param name="brand">A <see cref="TxnObject.CardBrand"/> enum value to retrieve the index for.</param>
        /// <returns>Returns the index in the BIN list for the specified card brand, returns
        /// -1 if the list is null or the brand is not found.</returns>
        public int GetBinRangeByCardBrand(TxnObject.CardBrand brand)
        {
            if (null == BINRanges)
            {
                return -1;
            }

            // Only CardBrand is compared; Low, High and the PAN length limits are not consulted.
            return BINRanges.FindIndex(x => x.CardBrand == brand);
        }
    }
}
