namespace RbaLib.Upp
{
    using System.ComponentModel;

    /// <summary>
    /// A static class which provides a list of UPP configruation parameters and their associated ID nubmers.
    /// </summary>
    internal static class UppConfigurationIds
    {
        /// <summary>
        /// Configuration ID for the maximum allowable cash back amount that can be entered in cents.
        /// </summary>
        [Description("Maximum cashback amount")]
        public static readonly ConfigurationId MaxCashback = new ConfigurationId(2, 1);

        /// <summary>
        /// Configuration ID for cash back soft key 1, which is the maximum amount that will
        /// trigger cash back entry to not be prompted.
        /// </summary>
        [Description("Cash back soft key 1 amount")]
        public static readonly ConfigurationId CashBackSoftKey01 = new ConfigurationId(2, 4);

        /// <summary>
        /// Configuration ID for cash back soft key 2, which is the maximum amount that will
        /// trigger cash back entry to not be prompted.
        /// </summary>
        [Description("Cash back soft key 2 amount")]
        public static readonly ConfigurationId CashBackSoftKey02 = new ConfigurationId(2, 5);

        /// <summary>
        /// Configuration ID for cash back soft key 3, which is the maximum amount that will
        /// trigger cash back entry to not be prompted.
        /// </summary>
        [Description("Cash back soft key 3 amount")]
        public static readonly ConfigurationId CashBackSoftKey03 = new ConfigurationId(2, 6);

        /// <summary>
        /// Configuration ID for cash back soft key 4, which is the maximum amount that will
        /// trigger cash back entry to not be prompted.
        /// </summary>
        [Description("Cash back soft key 4 amount")]
        public static readonly ConfigurationId CashBackSoftKey04 = new ConfigurationId(2, 7);

        /// <summary>
        /// Configuration ID for the “Cash Back Amount” increment value if the initial cash back amount
        /// requested is not accepted by the host and the device asks for an alternate cash back amount.
        /// </summary>
        [Description("Cashback amount increment")]
        public static readonly ConfigurationId CashBackIncrementValue = new ConfigurationId(2, 9);

        /// <summary>
        /// Configuration ID for whether cents are to be shown or not
        /// </summary>
        [Description("Shows/hide cashback cents")]
        public static readonly ConfigurationId CashBackHideCents = new ConfigurationId(2, 13);

        /// <summary>
        /// Configuration ID for PIN encryption method
        /// </summary>
        [Description("PIN Encryption Method")]
        public static readonly ConfigurationId PinEncryptionMethod = new ConfigurationId(6, 7);

        /// <summary>
        /// Configuration ID for PIN encryption array index
        /// </summary>
        [Description("PIN Encryption key index")]
        public static readonly ConfigurationId PinEncryptionKeyIndex = new ConfigurationId(6, 8);

        /// <summary>
        /// Configuration ID for the index of the device's default language.
        /// </summary>
        [Description("Default language")]
        public static readonly ConfigurationId DefaultLanguageIndex = new ConfigurationId(7, 2);

        /// <summary>
        /// Configuration ID for the number of languages supported by the device.
        /// </summary>
        [Description("Supported language count")]
        public static readonly ConfigurationId LanguageCount = new ConfigurationId(7, 3);

        /// <summary>
        /// Configuration ID for whether On Demand is enabled for the mainflow
        /// </summary>
        [Description("Enable/Disable On Demand")]
        public static readonly ConfigurationId OnDemandEnabled = new ConfigurationId(7, 15);

        /// <summary>
        /// Configuration ID for whether to display the enter card form when reading a card
        /// </summary>
        [Description("Display enter card on card read form")]
        public static readonly ConfigurationId DisplayEnterCard = new ConfigurationId(7, 29);

        /// <summary>
        /// Configuration ID for the device's default country.
        /// </summary>
        [Description("Terminal country")]
        public static readonly ConfigurationId DefaultTerminalCountry = new ConfigurationId(7, 44);

        /// <summary>
        /// Configuration ID for Display Enter Card on Max Bad Card Reads
        /// </summary>
        [Description("Display enter card for max bad swipe")]
        public static readonly ConfigurationId MainFlowDisplayEnterCardForMaxBadSwipe = new ConfigurationId(7, 49);

        /// <summary>
        /// Configuration ID to indicate whether to select the encoding standard to use for symbols in
        /// form labels.
        /// </summary>
        [Description("Select the encoding standard to use for symbols in form labels")]
        public static readonly ConfigurationId UseUtf8Encoding = new ConfigurationId(7, 64);

        /// <summary>
        /// Configuration ID for the contactless support mode.
        /// </summary>
        [Description("Contactless support mode")]
        public static readonly ConfigurationId ContactlessSupportedMode = new ConfigurationId(8, 1);

        /// <summary>
        /// Configuration ID for the contactless suspend steps
        /// </summary>
        [Description("Contactless suspend steps")]
        public static readonly ConfigurationId ContactlessSuspendSteps = new ConfigurationId(8, 12);

        /// <summary>
        /// Configuration ID for the contactless supported payment types.
        /// </summary>
        [Description("Contactless supported payment type")]
        public static readonly ConfigurationId ContactlessSupportedPaymentType = new ConfigurationId(8, 23);

        /// <summary>
        /// Configuration ID for the card advertising mode.
        /// </summary>
        [Description("Offline advertising mode")]
        public static readonly ConfigurationId OfflineAdvertising = new ConfigurationId(10, 1);

        /// <summary>
        /// Configuration ID for setting up debit card info
        /// </summary>
        [Description("Debit card info")]
        public static readonly ConfigurationId CardId01 = new ConfigurationId(11, 1);

        /// <summary>
        /// Configuration ID for setting up credit card info
        /// </summary>
        [Description("Credit card info")]
        public static readonly ConfigurationId CardId02 = new ConfigurationId(11, 2);

        /// <summary>
        /// Configuration ID for setting up ebt cash card info
        /// </summary>
        [Description("EBT cash card info")]
        public static readonly ConfigurationId CardId03 = new ConfigurationId(11, 3);

        /// <summary>
        /// Configuration ID for setting up ebt food stamp card info
        /// </summary>
        [Description("EBT food stamp card info")]
        public static readonly ConfigurationId CardId04 = new ConfigurationId(11, 4);

        /// <summary>
        /// Configuration ID for setting up store charge card info
        /// </summary>
        [Description("Store charge card info")]
        public static readonly ConfigurationId CardId05 = new ConfigurationId(11, 5);

        /// <summary>
        /// Configuration ID for setting up loyalty card info
        /// </summary>
        [Description("Loyalty card info")]
        public static readonly ConfigurationId CardId06 = new ConfigurationId(11, 6);

        /// <summary>
        /// Configuration ID for setting up paypal info
        /// </summary>
        [Description("Paypal info")]
        public static readonly ConfigurationId CardId07 = new ConfigurationId(11, 7);

        /// <summary>
        /// Configuration ID for setting up source field flag
        /// </summary>
        [Description("Card read source field flag")]
        public static readonly ConfigurationId CardReadSourceField = new ConfigurationId(13, 14);

        /// <summary>
        /// Configuration ID for the maximum allowable number of magnetic stripe card reads attempted.
        /// </summary>
        [Description("Max bad card reads")]
        public static readonly ConfigurationId MaxBadCardRead = new ConfigurationId(14, 1);

        /// <summary>
        /// Configuration ID for whether to display the enter card form when magstripe reads have exceeded max allowable reads
        /// </summary>
        [Description("Display enter card on max bad swipes")]
        public static readonly ConfigurationId DisplayEnterCardForMaxBadSwipe = new ConfigurationId(14, 2);

        /// <summary>
        /// Configuration ID for American Express Online PIN Key Set.
        /// </summary>
        [Description("Amex Direct PIN Key map")]
        public static readonly ConfigurationId AmexDirectPinKeyMap = new ConfigurationId(14, 3);

        /// <summary>
        /// Configuration ID for the card type mapping table.
        /// </summary>
        [Description("Card type map")]
        public static readonly ConfigurationId CardTypeMap = new ConfigurationId(14, 4);

        /// <summary>
        /// Configuration ID for the EMV DEBIT AID source list.
        /// </summary>
        [Description("EMV Debit AID list")]
        public static readonly ConfigurationId EmvDebitAidList = new ConfigurationId(14, 6);

        /// <summary>
        /// Configuration ID for host support class
        /// </summary>
        [Description("Host support class for MAC calculations")]
        public static readonly ConfigurationId HostSupportClass = new ConfigurationId(14, 8);

        /// <summary>
        /// Configuration ID for the AID autoselection list mapping.
        /// </summary>
        [Description("AID auto selection list")]
        public static readonly ConfigurationId AidAutoSelectionList = new ConfigurationId(14, 9);

        /// <summary>
        /// Configuration ID for whether to display approved amount in receipts.
        /// </summary>
        [Description("Display approved amount flag")]
        public static readonly ConfigurationId DisplayApprovedAmountFlag = new ConfigurationId(14, 12);

        /// <summary>
        /// Configuration ID for Multi-Sensory Chime Configuration Settings.
        /// </summary>
        [Description("Multi-Sensory Chime Settings")]
        public static readonly ConfigurationId MultiSensoryChimeConfigurationSettings = new ConfigurationId(14, 13);

        /// <summary>
        /// Configuration ID for the Keycard Feature Configuration Settings.
        /// </summary>
        [Description("Keycard Settings")]
        public static readonly ConfigurationId KeycardConfigurationSettings = new ConfigurationId(14, 14);

        /// <summary>
        /// Configuration ID for Barcode Device Type.
        /// </summary>
        [Description("Barcode Device Type")]
        public static readonly ConfigurationId BarcodeDeviceType = new ConfigurationId(15, 1);

        /// <summary>
        /// Configuration ID for Barcode Scan Mode.
        /// </summary>
        [Description("Barcode Scan Mode")]
        public static readonly ConfigurationId BarcodeScanMode = new ConfigurationId(15, 3);

        /// <summary>
        /// Configuration ID for Barcode Image Mode.
        /// </summary>
        [Description("Barcode Image Mode")]
        public static readonly ConfigurationId BarcodeImageMode = new ConfigurationId(15, 4);

        /// <summary>
        /// Configuration ID for Barcode Illumination Mode.
        /// </summary>
        [Description("Barcode Illumination Mode")]
        public static readonly ConfigurationId BarcodeIlluminationMode = new ConfigurationId(15, 5);

        /// <summary>
        /// Configuration ID for Barcode Lighting Mode.
        /// </summary>
        [Description("Barcode Lighting Mode")]
        public static readonly ConfigurationId BarcodeLightingMode = new ConfigurationId(15, 6);

        /// <summary>
        /// Configuration ID for Barcode Enabled Symbologies.
        /// </summary>
        [Description("Barcode Enabled Symbologies")]
        public static readonly ConfigurationId BarcodeEnabledSymbologies = new ConfigurationId(15, 8);

        /// <summary>
        /// Configuration ID for the MAC encryption array index
        /// </summary>
        [Description("MAC Key Index")]
        public static readonly ConfigurationId MacEncryptionKeyIndex = new ConfigurationId(16, 1);

        /// <summary>
        /// Configuration ID for indicating EMV support
        /// </summary>
        [Description("EMV support flag")]
        public static readonly ConfigurationId SupportsEmv = new ConfigurationId(19, 1);

        /// <summary>
        /// Configuration ID for enabling ACL interac application selection
        /// </summary>
        [Description("Interac application selection")]
        public static readonly ConfigurationId IsInteracEnabled = new ConfigurationId(19, 7);

        /// <summary>
        /// Configuration ID for specifying the contact configuration file
        /// </summary>
        [Description("Default EMV Contact configuration file")]
        public static readonly ConfigurationId DefaultContactConfigFile = new ConfigurationId(19, 10);

        /// <summary>
        /// Configuration ID for specifying the contactless configuration file
        /// </summary>
        [Description("Default EMV Contactless configuration file")]
        public static readonly ConfigurationId DefaultContactlessConfigFile = new ConfigurationId(19, 11);

        /// <summary>
        /// Configuration ID for specifying external AID selection enable/disable
        /// </summary>
        [Description("EMV External AID selection enable/disable")]
        public static readonly ConfigurationId AllowExternaAidSelection = new ConfigurationId(19, 20);

        /// <summary>
        /// Configuration ID for enabling quick chip
        /// </summary>
        [Description("EMV Quick chip setting")]
        public static readonly ConfigurationId OptimizedQuickChipEnabled = new ConfigurationId(19, 21);

        /// <summary>
        /// Configuration ID for enabling quick chip suspends
        /// </summary>
        [Description("EMV Quick chip suspend steps")]
        public static readonly ConfigurationId OptimizedQuickChipSuspendSteps = new ConfigurationId(19, 22);

        /// <summary>
        /// Configuration ID for enabling quick chip status update steps
        /// </summary>
        [Description("EMV Quick chip status update steps")]
        public static readonly ConfigurationId OptimizedQuickChipStatusUpdateSteps = new ConfigurationId(19, 23);

        /// <summary>
        /// MasterCard contactless debit card preferences.
        /// </summary>
        [Description("MasterCard contactless debit card preferences")]
        public static readonly ConfigurationId MasterCardContactlessDebitCardPreferences = new ConfigurationId(22, 1);

        /// <summary>
        /// Visa contactless debit card preferences.
        /// </summary>
        [Description("Visa contactless debit card preferences")]
        public static readonly ConfigurationId VisaContactlessDebitCardPreferences = new ConfigurationId(22, 2);

        /// <summary>
        /// Interac contactless debit card preferences.
        /// </summary>
        [Description("Interac contactless debit card preferences")]
        public static readonly ConfigurationId InteracContactlessDebitCardPreferences = new ConfigurationId(22, 3);

        /// <summary>
        /// American Express contactless debit card preferences.
        /// </summary>
        [Description("American Express contactless debit card preferences")]
        public static readonly ConfigurationId AmexContactlessDebitCardPreferences = new ConfigurationId(22, 4);

        /// <summary>
        /// Discover contactless debit card preferences.
        /// </summary>
        [Description("Discover contactless debit card preferences")]
        public static readonly ConfigurationId DiscoverContactlessDebitCardPreferences = new ConfigurationId(22, 5);

        /// <summary>
        /// US Debit contactless debit card preferences.
        /// </summary>
        [Description("US Debit contactless debit card preferences")]
        public static readonly ConfigurationId UsDebitContactlessDebitCardPreferences = new ConfigurationId(22, 6);

        /// <summary>
        /// UnionPay contactless debit card preferences.
        /// </summary>
        [Description("UnionPay contactless debit card preferences")]
        public static readonly ConfigurationId UnionPayContactlessDebitCardPreferences = new ConfigurationId(22, 7);

        /// <summary>
        /// JCB contactless debit card preferences.
        /// </summary>
        [Description("JCB contactless debit card preferences")]
        public static readonly ConfigurationId JcbContactlessDebitCardPreferences = new ConfigurationId(22, 8);

        /// <summary>
        /// RFU 1 contactless debit card preferences.
        /// </summary>
        [Description("RFU 1 contactless debit card preferences")]
        public static readonly ConfigurationId Rfu1ContactlessDebitCardPreferences = new ConfigurationId(22, 9);

        /// <summary>
        /// RFU 2 contactless debit card preferences.
        /// </summary>
        [Description("RFU 2 contactless debit card preferences")]
        public static readonly ConfigurationId Rfu2ContactlessDebitCardPreferences = new ConfigurationId(22, 10);

        /// <summary>
        /// Configuration ID for the type of track data encryption.
        /// </summary>
        [Description("Encryption method")]
        public static readonly ConfigurationId EncryptionMethod = new ConfigurationId(91, 1);

        /// <summary>
        /// Configuration ID for the encryption key index.
        /// </summary>
        [Description("Encryption key index")]
        public static readonly ConfigurationId EncryptionKeyIndex = new ConfigurationId(91, 2);
    }
}
