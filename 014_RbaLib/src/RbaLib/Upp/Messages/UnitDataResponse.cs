using System;
using MsrLib.Logging;
using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages
{
    /// <summary>
    /// This class represents a "07." UPP message - the Unit Data Response
    /// </summary>
    internal class UnitDataResponse : UppMessage
    {
        // These "indexes" reflect the position of elements inside the the UnitData object after
        // the message is parsed
        private const uint MinFieldCount = 24;
        /// <summary>
        /// Indexes count from the first field after the "07." prefix; changing an index changes
        /// which property receives which value.
        /// </summary>
        private const uint ManufacturerIdIndex = 0;
        private const uint TerminalIdIndex = 1;
        private const uint UnitSerialNumberIndex = 2;
        private const uint RamSizeIndex = 3;
        private const uint FlashSizeIndex = 4;
        private const uint DigitizerVersionIndex = 5;
        private const uint SecurityModuleVersionIndex = 6;
        private const uint OsVersionIndex = 7;
        private const uint ApplicationVersionIndex = 8;
        private const uint EftlVersionIndex = 9;
        private const uint EftpVersionIndex = 10;
        private const uint MobileDevBatteryLevelIndex = 11;
        private const uint MobileDevBatteryChargeStatusIndex = 12;
        private const uint ManufacturingSerialNumberIndex = 13;
        private const uint EmvDcKernelTypeIndex = 14;
        private const uint EmvEngineKernelTypeIndex = 15;
        private const uint ClessDiscoverKernelTypeIndex = 16;
        private const uint ClessExpressPayV3KernelIndex = 17;
        private const uint ClessExpressPayV2KernelIndex = 18;
        private const uint ClessPaypassV3KernelTypeIndex = 19;
        private const uint ClessPaypassV3AppTypeIndex = 20;
        private const uint ClessVisaPaywaveKernelTypeIndex = 21;
        private const uint ClessInteracKernelTypeIndex = 22;
        private const uint ClessInterfaceIsSupportedIndex = 23;
        /// <summary>
        /// Indexes 24 and above lie beyond MinFieldCount, so older terminals may omit them and
        /// GetField returns empty strings for those.
        /// </summary>
        private const uint PciVersionIndex = 24;
        private const uint ClessJSpeedyKernelTypeIndex = 25;
        private const uint ClessUpiKernelTypeIndex = 26;
        private const uint ClessDpasKernelTypeIndex = 27;

        // This static member reduces memory allocation costs since there is only one unique
        // Unit data response prefix
        public static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("07.");

        // 07."<ManufacturerId>"<TerminalID><UnitSerialNum><RamSize><FlashSize><DigitizerVersion><SecurityModuleVersion><OsVersion><ApplicationVersion><EftlVersion><EftpVersion>
        private const int MinimumSize = 4;

        /// <summary>
        /// Identifies the manufacture of the device
        /// </summary>
        public string ManufacturerId { get; private set; }

        /// <summary>
        /// Identifies the model of the device
        /// </summary>
        public string TerminalId { get; private set; }

        /// <summary>
        /// The Serial Number of the UPP device
        /// </summary>
        public string UnitSerialNumber { get; private set; }

        /// <summary>
        /// Gets the RAM Size as defined in the UPP API UPP response
        /// </summary>
        public string RamSize { get; private set; }

        /// <summary>
        /// Gets the flash memory size as defined in the UPP UPP response
        /// </summary>
        public string FlashSize { get; private set; }

        /// <summary>
        /// Signature capturing version
        /// </summary>
        public string DigitizerVersion { get; private set; }

        /// <summary>
        /// SAM and SRED (Secure Reading & Exchange of Data) version
        /// </summary>
        public string SecurityModuleVersion { get; private set; }

        /// <summary>
        /// OS version. 
        /// </summary>
        public string OsVersion { get; private set; }

        /// <summary>
        /// Firmware version.
        /// </summary>
        public string ApplicationVersion { get; private set; }

        /// <summary>
        /// EFTL version
        /// </summary>
        public string EftlVersion { get; private set; }

        /// <summary>
        /// EFTP version
        /// </summary>
        public string EftpVersion { get; private set; }

        /// <summary>
        /// Battery level of a mobile device, "N/A" when not reported
        /// </summary>
        public string MobileDevBatteryLevel { get; private set; }

        /// <summary>
        /// Battery charge status of a mobile device, "N/A" when not reported
        /// </summary>
        public string MobileDevBatteryChargeStatus { get; private set; }

        /// <summary>
        /// Manufacturing serial number
        /// </summary>
        public string ManufacturingSerialNumber { get; private set; }
        /// <summary>
        /// Identifies the kernel version of the EMVCo Level 1 DC Interface (Level 1 contact transaction)
        /// </summary>
        public string EmvDcKernelType { get; private set; }

        /// <summary>
        /// Identifies the kernel version of the EMVCo Level 2 Engine Interface
        /// </summary>
        public string EmvEngineKernelType { get; private set; }

        /// <summary>
        /// Identifies the kernel version of Discover D-PAS
        /// </summary>
        public string ClessDiscoverKernelType { get; private set; }
        /// <summary>
        /// Identifies the kernel version of American Express ExpressPay v3
        /// </summary>
        public string ClessExpressPayV3Kernel { get; private set; }

        /// <summary>
        /// Identifies the kernel version of American Express ExpressPay v2
        /// </summary>
        public string ClessExpressPayV2Kernel { get; private set; }

        /// <summary>
        /// Identifies the kernel version of MasterCard PayPass MChip v3 PayPass v3
        /// </summary>
        public string ClessPaypassV3KernelType { get; private set; }

        /// <summary>
        /// Identifies the application type of MasterCard PayPass MChip v3 PayPass v3
        /// </summary>
        public string ClessPaypassV3AppType { get; private set; }

        /// <summary>
        /// Identifies the kernel version of the VISA Visa wave product
        /// </summary>
        public string ClessVisaPaywaveKernelType { get; private set; }

        /// <summary>
        /// Identifies the kernel version of the Interac contactless card
        /// </summary>
        public string ClessInteracKernelType { get; private set; }

        /// <summary>
        /// Identifies any Contactless Kernels that are supported in addition to VPA
        /// </summary>
        public string ClessInterfaceIsSupported { get; private set; }

        /// <summary>
        /// Identifies the Payment Card Industry (PCI) version requirement
        /// </summary>
        public string PciVersion { get; private set; }

        /// <summary>
        /// The last three properties come from optional fields and are empty when the terminal does
        /// not send them.
        /// </summary>
        public string ClessJSpeedyKernelType { get; private set; }

        public string ClessUnionPayKernelType { get; private set; }

        public string ClessDpasKernelType { get; private set; }

        /// <summary>
        /// The base id is UnitDataRequest; the argument order must match the Index constants used
        /// in Parse.
        /// </summary>
        public UnitDataResponse(string manufacturerId, string terminalId, string unitSerialNumber, string ramSize,
                                string flashSize, string digitizerVersion, string securityModuleVersion, string osVersion,
                                string applicationVersion, string eftlVersion, string eftpVersion,
                                string mobileDevBatteryLevel, string mobileDevBatteryChargeStatus,
                                string manufacturingSerialNumber, string emvDcKernelType,
                                string emvEngineKernelType,
                                string clessDiscoverKernelType,
                                string clessExpressPayV3Kernel,
                                string clessExpressPayV2Kernel,
                                string clessPaypassV3KernelType,
                                string clessPaypassV3AppType,
                                string clessVisaPaywaveKernelType,
                                string clessInteracKernelType,
                                string clessInterfaceIsSupported,
                                string pciVersion,
                                string clessJSpeedyKernelType,
                                string clessUpiKernelType,
                                string clessDpasKernelType)
            : base(UppMessageId.UnitDataRequest)
        {
            ManufacturerId = manufacturerId;
            TerminalId = terminalId;
            UnitSerialNumber = unitSerialNumber;
            RamSize = ramSize;
            FlashSize = flashSize;
            DigitizerVersion = digitizerVersion;
            SecurityModuleVersion = securityModuleVersion;
            OsVersion = osVersion;
            ApplicationVersion = applicationVersion;
            EftlVersion = eftlVersion;
            EftpVersion = eftpVersion;
            // Only the two battery fields are replaced by "N/A" when null or empty; every other
            // field keeps an empty value as is.
            MobileDevBatteryLevel = !string.IsNullOrEmpty(mobileDevBatteryLevel)
                                        ? mobileDevBatteryLevel
                                        : "N/A";
            MobileDevBatteryChargeStatus = !string.IsNullOrEmpty(mobileDevBatteryChargeStatus)
                                               ? mobileDevBatteryChargeStatus
                                               : "N/A";
            ManufacturingSerialNumber = manufacturingSerialNumber;
            EmvDcKernelType = emvDcKernelType;
            EmvEngineKernelType = emvEngineKernelType;
            ClessDiscoverKernelType = clessDiscoverKernelType;
            ClessExpressPayV3Kernel = clessExpressPayV3Kernel;
            ClessExpressPayV2Kernel = clessExpressPayV2Kernel;
            ClessPaypassV3KernelType = clessPaypassV3KernelType;
            ClessPaypassV3AppType = clessPaypassV3AppType;
            ClessVisaPaywaveKernelType = clessVisaPaywaveKernelType;
            ClessInteracKernelType = clessInteracKernelType;
            ClessInterfaceIsSupported = clessInterfaceIsSupported;
            PciVersion = pciVersion;
            ClessJSpeedyKernelType = clessJSpeedyKernelType;
            ClessUnionPayKernelType = clessUpiKernelType;
            ClessDpasKernelType = clessDpasKernelType;
        }

        /// <summary>
        /// Determines whether the specified array contains a valid UnitDataResponse message
        /// </summary>
        /// <param name="data">A 07 message</param>
        /// <returns></returns>
        public static bool Filter(byte[] data)
        {
            return Filter(data, Prefix);
        }

        /// <summary>
        /// Builds an UnitDataResponse message from a serialized array taken from the instrument.
        /// If the data does not begin with the "07." string required for a valid Unit Data Response,
        /// or holds too few fields, then the routine throws.  Otherwise, the pieces of the response
        /// populate the UnitDataResponse object.
        /// </summary>
        /// <param name="messageEncoding">Characters to Bytes / Bytes to Characters converter</param>
        /// <param name="data">Raw serialized array from the terminal</param>
        /// <param name="logger">The MSR logger instance to log messages to.</param>
        /// <returns>The parsed message</returns>
        public static UnitDataResponse Parse(System.Text.Encoding messageEncoding, byte[] data, IMsrLogger logger)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            // Four bytes is the prefix plus at least one character; the real completeness check is
            // the field count below.
            if (data.Length < MinimumSize)
                throw new ArgumentOutOfRangeException(
                    string.Format("Unit data response data must be at least {0} bytes: {1}",
                                  MinimumSize, data.Length));

            if (!data.StartsWith(Prefix))
                throw new ArgumentException(
                    string.Format("Message header is incorrect - require 07."));

            // The text after the three-byte prefix is split on the field separator; offset
            // MinimumSize - 1 equals the prefix length of 3.
            var fields = messageEncoding.GetString(data, MinimumSize - 1, data.Length - (MinimumSize - 1)).Split(Utils.UppDataFs);
            // At least 24 fields, indexes 0 to 23, must be present or the reply is rejected; fewer
            // means a truncated or foreign reply.
            if (fields.Length < MinFieldCount)
                throw new ArgumentOutOfRangeException(
                    string.Format("Unit data response does not contain {0} entries: {1}",
                                  MinFieldCount, fields.Length));

            var manufacturerId = GetField(fields, ManufacturerIdIndex);
            var terminalId = GetField(fields, TerminalIdIndex);
            var unitSerialNumber = GetField(fields, UnitSerialNumberIndex);
            var ramSize = GetField(fields, RamSizeIndex);
            var flashSize = GetField(fields, FlashSizeIndex);
            var digitizerVersion = GetField(fields, DigitizerVersionIndex);
            var securityModuleVersion = GetField(fields, SecurityModuleVersionIndex);
            var osVersion = GetField(fields, OsVersionIndex);
            var applicationVersion = GetField(fields, ApplicationVersionIndex);
            var eftlVersion = GetField(fields, EftlVersionIndex);
            var eftpVersion = GetField(fields, EftpVersionIndex);
            var mobileDevBatteryLevel = GetField(fields, MobileDevBatteryLevelIndex);
            var mobileDevBatteryChargeStatus = GetField(fields, MobileDevBatteryChargeStatusIndex);
            var manufacturingSerialNumber = GetField(fields, ManufacturingSerialNumberIndex);
            var emvDcKernelType = GetField(fields, EmvDcKernelTypeIndex);
            var emvEngineKernelType = GetField(fields, EmvEngineKernelTypeIndex);
            var clessDiscoverKernelType = GetField(fields, ClessDiscoverKernelTypeIndex);
            var clessExpressPayV3Kernel = GetField(fields, ClessExpressPayV3KernelIndex);
            var clessExpressPayV2Kernel = GetField(fields, ClessExpressPayV2KernelIndex);
            var clessPaypassV3KernelType = GetField(fields, ClessPaypassV3KernelTypeIndex);
            var clessPaypassV3AppType = GetField(fields, ClessPaypassV3AppTypeIndex);
            var clessVisaPaywaveKernelType = GetField(fields, ClessVisaPaywaveKernelTypeIndex);
            var clessInteracKernelType = GetField(fields, ClessInteracKernelTypeIndex);
            var clessInterfaceIsSupported = GetField(fields, ClessInterfaceIsSupportedIndex);
            var pciVersion = GetField(fields, PciVersionIndex);
            var clessJSpeedyKernelType = GetField(fields, ClessJSpeedyKernelTypeIndex);
            var clessUpiKernelType = GetField(fields, ClessUpiKernelTypeIndex);
            var clessDpasKernelType = GetField(fields, ClessDpasKernelTypeIndex);

            return new UnitDataResponse(manufacturerId, terminalId, unitSerialNumber, ramSize,
                                        flashSize, digitizerVersion, securityModuleVersion, osVersion,
                                        applicationVersion, eftlVersion, eftpVersion,
                                        mobileDevBatteryLevel, mobileDevBatteryChargeStatus,
                                        manufacturingSerialNumber,
                                        emvDcKernelType,
                                        emvEngineKernelType,
                                        clessDiscoverKernelType,
                                        clessExpressPayV3Kernel,
                                        clessExpressPayV2Kernel,
                                        clessPaypassV3KernelType,
                                        clessPaypassV3AppType,
                                        clessVisaPaywaveKernelType,
                                        clessInteracKernelType,
                                        clessInterfaceIsSupported,
                                        pciVersion,
                                        clessJSpeedyKernelType,
                                        clessUpiKernelType,
                                        clessDpasKernelType);
        }

        /// <summary>
        /// Retrieves the UPP version coded in the
        /// Firmware version field
        /// </summary>
        /// <returns>A System.Version object</returns>
        public Version GetUppVersion()
        {
            // A missing firmware version gives 0.0 instead of throwing, so version comparisons
            // still work.
            if (string.IsNullOrEmpty(ApplicationVersion))
                return new Version(0,0);

            var fiVersion = ApplicationVersion;
            // Only the part before the first hyphen is parsed; for example "12.0.3-0012" gives
            // version 12.0.3.
            if (fiVersion.Contains(@"-"))
            {
                fiVersion = fiVersion.Split('-')[0];
            }

            // System.Version throws on text that is not two to four dotted numbers, so an unusual
            // firmware string raises here.
            return new Version(fiVersion);
        }

        /// <summary>
        /// An index past the end of the array yields an empty string, which lets optional trailing
        /// fields be missing.
        /// </summary>
        private static string GetField(string[] src, uint index)
        {
            if (src.Length > index)
                return src[index];
            else
                return string.Empty;
        }
    }
}
