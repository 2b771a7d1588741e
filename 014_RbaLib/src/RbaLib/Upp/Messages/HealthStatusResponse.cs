/*
 * Recognizes and decodes a device health-status reply that starts with "08." and carries
 * separator-delimited fields after those three bytes. Filter is a cheap yes/no check on raw bytes.
 * Parse validates the same bytes again, throws on malformed input, and builds an immutable
 * instance by reading the split fields at fixed positions. Counter and size fields go through
 * GetIntValue, which turns unparsable text into 0 plus a logged warning instead of an exception.
 * The last two fields, camera status and smart-card insert count, are optional and fall back to
 * defaults when the reply is shorter.
 */
using System;
using System.Text;
using MsrLib;
using MsrLib.Logging;
using RbaLib.Upp.Barcode;
using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages
{
    internal class HealthStatusResponse : UppMessage
    {
        public static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("08.");
        private const int MinimumSize = 4;
        /// <summary>
        /// Fields 0 through 23 are required; Parse reads up to values[23] with no further length
        /// checks, so this count is what guards those reads.
        /// </summary>
        private const int MinimumFieldCount = 24;
        /// <summary>
        /// Indexes of the two optional trailing fields; replies with only the 24 required fields
        /// still parse and use defaults for these.
        /// </summary>
        private const int CameraStatusIndex = 24;
        private const int SmartCardInsertCountIndex = 25;

        public int MagstripeSwipeCount
        {
            get { return _magstripeSwipeCount; }
        }

        public int BadTrack1Reads
        {
            get { return _badTrack1Reads; }
        }

        public int BadTrack2Reads
        {
            get { return _badTrack2Reads; }
        }

        public int BadTrack3Reads
        {
            get { return _badTrack3Reads; }
        }

        public int SignatureCount
        {
            get { return _signatureCount; }
        }

        public int RebootCount
        {
            get { return _rebootCount; }
        }

        public string DeviceName
        {
            get { return _deviceName; }
        }

        public string SerialNumber
        {
            get { return _serialNumber; }
        }

        public string OsVersion
        {
            get { return _osVersion; }
        }

        public string ApplicationVersion
        {
            get { return _applicationVersion; }
        }

        public string SecurityLibVersion
        {
            get { return _securityLibVersion; }
        }

        public string TdaVersion
        {
            get { return _tdaVersion; }
        }

        public string EftlVersion
        {
            get { return _eftlVersion; }
        }

        public string EftpVersion
        {
            get { return _eftpVersion; }
        }

        public int RamSize
        {
            get { return _ramSize; }
        }

        public int FlashSize
        {
            get { return _flashSize; }
        }

        public string ManufactureDate
        {
            get { return _manufactureDate; }
        }

        public string CpemType
        {
            get { return _cpemType; }
        }

        public string PenStatus
        {
            get { return _penStatus; }
        }

        public string ApplicationName
        {
            get { return _applicationName; }
        }

        public string ManufacturerId
        {
            get { return _manufacturerId; }
        }

        public string DigitizerVersion
        {
            get { return _digitizerVersion; }
        }

        public string ManufacturingSerialNumber
        {
            get { return _manufacturingSerialNumber; }
        }

        public string PciVersion
        {
            get { return _pciVersion; }
        }

        /// <summary>
        /// Both are set from the optional trailing fields and default to StatusNotSupportedByDevice
        /// and 0 when those fields are absent.
        /// </summary>
        public CameraSupportStatus CameraStatus { get; }
        public int SmartCardInsertCount { get; }

        public const string PenStatusUnsupported = "UNSUPPORTED_DEVICE";

        private readonly int _magstripeSwipeCount;
        private readonly int _badTrack1Reads;
        private readonly int _badTrack2Reads;
        private readonly int _badTrack3Reads;
        private readonly int _signatureCount;
        private readonly int _rebootCount;

        private readonly string _deviceName;
        private readonly string _serialNumber;
        private readonly string _osVersion;
        private readonly string _applicationVersion;
        private readonly string _securityLibVersion;
        private readonly string _tdaVersion;
        private readonly string _eftlVersion;
        private readonly string _eftpVersion;
        private readonly int _ramSize;
        private readonly int _flashSize;
        private readonly string _manufactureDate;
        private readonly string _cpemType;
        private readonly string _penStatus;
        private readonly string _applicationName;
        private readonly string _manufacturerId;
        private readonly string _digitizerVersion;
        private readonly string _manufacturingSerialNumber;
        private readonly string _pciVersion;

        /// <summary>
        /// Stores the values as given, with no validation; Parse is the path that checks the raw
        /// reply before calling this.
        /// </summary>
        public HealthStatusResponse(
                int magstripeSwipeCount,
                int badTrack1Reads,
                int badTrack2Reads,
                int badTrack3Reads,
                int signatureCount,
                int rebootCount,
                string deviceName,
                string serialNumber,
                string osVersion,
                string appVersion,
                string securityLibVersion,
                string tdaVersion,
                string eftlVersion,
                string eftpVersion,
                int ramSize,
                int flashSize,
                string manufactureDate,
                string cpemType,
                string penStatus,
                string applicationName,
                string manufacturerId,
                string digitizerVersion,
                string manufacturingSerialNumber,
                string pciVersion,
                CameraSupportStatus cameraStatus,
                int smartCardInsertCount)
            : base(UppMessageId.HealthStatus)
        {
            _magstripeSwipeCount = magstripeSwipeCount;
            _badTrack1Reads = badTrack1Reads;
            _badTrack2Reads = badTrack2Reads;
            _badTrack3Reads = badTrack3Reads;
            _signatureCount = signatureCount;
            _rebootCount = rebootCount;
            _deviceName = deviceName;
            _serialNumber = serialNumber;
            _osVersion = osVersion;
            _applicationVersion = appVersion;
            _securityLibVersion = securityLibVersion;
            _tdaVersion = tdaVersion;
            _eftlVersion = eftlVersion;
            _eftpVersion = eftpVersion;
            _ramSize = ramSize;
            _flashSize = flashSize;
            _manufactureDate = manufactureDate;
            _cpemType = cpemType;
            _penStatus = penStatus;
            _applicationName = applicationName;
            _manufacturerId = manufacturerId;
            _digitizerVersion = digitizerVersion;
            _manufacturingSerialNumber = manufacturingSerialNumber;
            _pciVersion = pciVersion;
            CameraStatus = cameraStatus;
            SmartCardInsertCount = smartCardInsertCount;
        }

        public static bool Filter(byte[] data)
        {
            // The prefix match comes first, so the decode and split below run only for messages
            // that claim to be health status.
            if (!UppMessage.Filter(data, Prefix))
            {
                return false;
            }

            // Requires more than four bytes, that is at least two bytes after the "08." prefix.
            if (data.Length <= MinimumSize)
            {
                return false;
            }

            // Decodes with the fixed UPP encoding rather than a caller-supplied one, splitting
            // everything after the three prefix bytes. Empty fields still count, so "08." followed
            // by 23 separators yields 24 fields and passes.
            var fields = Utils.UppEncoding.GetString(data, 3, (data.Length - 3)).Split(Request.RequestDataSeparator);
            if (fields.Length < MinimumFieldCount)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks run in the order null, length, prefix, field count, each with its own exception.
        /// All of them derive from ArgumentException, so a caller catching that type sees every one
        /// of these failures.
        /// </summary>
        public static HealthStatusResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (data.Length < MinimumSize)
            {
                throw new ArgumentOutOfRangeException(String.Format("Health status response data must be at least {0} bytes: {1}", MinimumSize, data.Length));
            }

            if (!data.StartsWith(Prefix))
            {
                throw new ArgumentException("Message header is incorrect - require 08.");
            }

            // The caller's encoding is used here, so text values such as the device name are
            // decoded with it; the split starts at byte 3, right after the prefix.
            var values = messageEncoding.GetString(data, 3, (data.Length - 3)).Split(Request.RequestDataSeparator);
            if (values.Length < MinimumFieldCount)
            {
                throw new ArgumentOutOfRangeException(String.Format("Health Status data response does not contain {0} entries: {1}", MinimumFieldCount, values.Length));
            }

            // Numeric fields are read by fixed position; a blank or non-numeric value becomes 0
            // with a warning rather than failing the whole parse.
            int magstripeSwipeCount = GetIntValue(values[0], "Magstripe Swipe Count", logger);
            int badTrack1Reads = GetIntValue(values[1], "Bad Track 1 Reads", logger);
            int badTrack2Reads = GetIntValue(values[2], "Bad Track 2 Reads", logger);
            int badTrack3Reads = GetIntValue(values[3], "Bad Track 3 Reads", logger);
            int signatureCount = GetIntValue(values[4], "Signature Count", logger);
            int rebootCount = GetIntValue(values[5], "Reboot Count", logger);
            int ramSize = GetIntValue(values[14], "RAM Size", logger);
            int flashSize = GetIntValue(values[15], "Flash Size", logger);

            CameraSupportStatus cameraStatus = CameraSupportStatus.StatusNotSupportedByDevice;
            // Index 24 exists only when there are at least 25 fields; with exactly 24 the camera
            // status keeps its StatusNotSupportedByDevice default.
            if (values.Length >= SmartCardInsertCountIndex)
            {
                string cameraValue = values[CameraStatusIndex];
                // The comparison ignores case, so "yes" or "No" also match.
                if (cameraValue.Equals("NO", StringComparison.CurrentCultureIgnoreCase))
                {
                    cameraStatus = CameraSupportStatus.NoCameraInstalled;
                }
                else if (cameraValue.Equals("YES", StringComparison.CurrentCultureIgnoreCase))
                {
                    cameraStatus = CameraSupportStatus.CameraInstalled;
                }
                else
                {
                    // Any other value, including an empty field, counts as no camera installed and
                    // is logged, so a present but unexpected field never keeps the not-supported
                    // default.
                    cameraStatus = CameraSupportStatus.NoCameraInstalled;
                    logger.LogMessage(MsrLogLevel.Warning, String.Format("Camera status value at index {0} does not match NO or YES, CameraStatus set to {1}.", CameraStatusIndex, cameraStatus));
                }
            }

            int smartCardInsertCount = 0;
            // Index 25 needs at least 26 fields. For example, a 25-field reply gets a camera
            // status but a smart card insert count of 0.
            if (values.Length >= 26)
            {
                smartCardInsertCount = GetIntValue(values[SmartCardInsertCountIndex], "Smart Card Insert Count", logger);
            }

            // Text fields are passed through unchanged by position: 6 to 13 are device name
            // through EFTP version, and 16 to 23 are manufacture date through PCI version.
            return new HealthStatusResponse(
                magstripeSwipeCount,
                badTrack1Reads,
                badTrack2Reads,
                badTrack3Reads,
                signatureCount,
                rebootCount,
                values[6],
                values[7],
                values[8],
                values[9],
                values[10],
                values[11],
                values[12],
                values[13],
                ramSize,
                flashSize,
                values[16],
                values[17],
                values[18],
                values[19],
                values[20],
                values[21],
                values[22],
                values[23],
                cameraStatus,
                smartCardInsertCount);
        }

        /// <summary>
        /// Returns 0 for null, empty or non-numeric text. A real count of 0 and an unreadable field
        /// therefore look the same to callers; only the log tells them apart.
        /// </summary>
        private static int GetIntValue(string src, string description, IMsrLogger logger)
        {
            int result;
            if (!int.TryParse(src, out result))
            {
                logger.LogMessage(MsrLogLevel.Warning, "Could not parse {0} to int: {1}", description, src);
                return 0;
            }

            return result;
        }
    }
}
