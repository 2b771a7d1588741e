using melmelor;

namespace LorroTra.Data.Emv
{
    /// <summary>
    /// Configuration tag identifiers are "0x"-prefixed hex strings, matching the tag attributes in
    /// the XML.
    /// </summary>
    public class RoamEmvConstants
    {
        /// <summary>
        /// These key tags must match the XML exactly, including the "0x" prefix and uppercase
        /// letters, because the parser looks them up as dictionary keys.
        /// </summary>
        public const string RidTagId = "0x9F06";
        public const string KeyIndexTagId = "0x9F22";
        public const string KeyTagId = "0x9F8123";
        public const string ExponentTagId = "0x9F8122";
        public const string ChecksumTagId = "0x9F8121";

        //Terminal Parameter Values
        public const string TerminalCapabilities = "0x9F33";
        public const string TerminalCountryCode = "0x9F1A";
        public const string TerminalFloorLimit = "0x9F1B";
        public const string ThresholdValue = "0x9F812B";
        public const string TargetPercentage = "0x9F8127";
        public const string MaximumTargetPercentage = "0x9F8126";
        public const string TACDefault = "0x9F8128";
        public const string TACDenial = "0x9F8129";
        public const string TACOnline = "0x9F812A";
        public const string DefaultDDOL = "0x9F8124";
        public const string DefaultTDOL = "0x9F8125";
        public const string AdditionalTerminalCapabilities = "0x9F40";
        public const string ContactlessTACDefault = "0x9F918709";
        public const string ContactlessTACDenial = "0x9F91870A";
        public const string ContactlessTACOnline = "0x9F91870B";
        public const string TerminalRiskManagementData = "0x9F1D";
        public const string PayPassMStripeAppVersionNumber = "0x9F6D";
        public const string AmExEnhancedTerminalCapabilities = "0x9F6E";
        public const string TerminalType = "0x9F35";

        //MasterCard Paypass Constants
        public const string PayPassMChipCvmCapability = "0x9F918525";
        public const string PayPassMChipNoCvmCapability = "0x9F918526";
        public const string PayPassMStripeCvmCapability = "0x9F918527";
        public const string PayPassMStripeNoCvmCapability = "0x9F918528";

        /**
        * Maximum value allowed as followed by MasterCard Test Requirements
        * http://paypass2test.com/gpd.html?testProduct= value can be up to 6 bytes as shown in example, so we can only specify
        * an extreme of 999999
        *
        * Later we lowered limit to a max of 119999 based on updates
        * for specifications for the Paypass M/Chip 3 0.20 card profile
        * Master Marchent Interoperability spec pg. 37
        */
        public const string PayPassClessDeviceTansactionLimit = "0x9F91851D";

        /**
        * Maximum number of seconds a PayPass transaction can remain in storage
        * until it is considered expired. (Can be 1 to 999999 seconds)
        */
        public const string PayPassMaxTornTransactionLifetime = "0x9F918565";

        /**
        * Allows a maxium number of PAYPASS ‘torn’ (incomplete) records to
        * be stored for recovery.(Can be 1 to 999999 records)
        */
        public const string PayPassMaxTornTransactionRecords = "0x9F918561";

        /**
          Mag Stripe Mode cards use this to fetch track2 data.
          "9F66049F1A95055F2A029A035C010082027C009F37049F02065F2A029A039C019F4502"
         */
        public const string PayPassMStripeDefaultUDOL = "0x9F918502";
        //Discover
        public const string OverallContactlessTransactionLimit = "0xDF65";
        public const string JcbAcquirerOptions = "0xDF8420";
        public const string JcbInterchangeProfile = "0xDF8421";
        public const string JcbThresholdForRandomSelection = "0xDF8422";
        public const string JcbContactlessOptions = "0xDF8423";
        public const string AcquirerIdentifier = "0x9F01";
        public const string MerchantNameandLocation = "0x9F4E";

        //AID Constants
        public const string DiscoverRid = "A000000152";
        public const string CupAid = "A0000003330101";

        /*QPS Limit value*/
        public const string QpsLimit = "0x9F92810E" + "L";
        /// <summary>
        /// Equals int.MaxValue, 0x7FFFFFFF.
        /// </summary>
        public const uint DiscoverNoLimit = 2147483647;

        /**
        * This contactless limit is only used for UPI
        */
        public const string FloorLimit = "0x9F92810F";
        public const string CvmLimit = "0x9F92810E";
        public const string TransactionLimitPayPass3 = "0x9F91851C";
        public const string TransactionLimitPayPass2 = "0x9F92810D";
        public const string TerminalTransactionQualifiers = "0x9F66";

        public const string CurrencyCode = "0x5F2A";
        public const string Exponent = "0x5F36";
        public const string TerminalIdentification = "0x9F1C";
        public const string EntryMode = "0x9F39";

        /// <summary>
        /// Value is: 4294967295 or 0xFFFFFFFF. See docs for UPT.
        /// </summary>
        public const uint NoLimitDefault = 0xFFFFFFFF;
        public const string NoLimitDefaultStr = "0xFFFFFFFF";

        /// <summary>
        /// The string form and the integer form of the same tag must be kept in step.
        /// </summary>
        public const string ReaderRiskParameterRecord_String = "0xDF8242";
        public const int ReaderRiskParameterRecord = 0xDF8242;
    }
}
