/*
 * Shared helpers for the UPP message layer. They provide a Latin-1 encoding and the FS separator
 * used to split responses, plus small mappers for enums, versions, payment types and authorization
 * results. They also convert text into SecretString values.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using MsrLib;
using MsrLib.Enums;
using MsrLib.Logging;
using RbaLib.Upp.Emv;
using RbaLib.Upp.Enums;

namespace RbaLib.Upp.Utilities
{
    static class Utils
    {
        public static readonly Encoding UppEncoding = GetUppEncoding();

        /// <summary>FS, between the fields of a message.</summary>
        public const char UppDataFs = '\x1C';

        /// <summary>
        /// Returns src when it is a defined member of TEnum, otherwise the zero default. A combined
        /// flag value that is not declared by name also falls back to the default.
        /// </summary>
        public static TEnum GetEnumValue<TEnum>(this TEnum src)
            where TEnum : struct
        {
            if (Enum.IsDefined(typeof(TEnum), src))
            {
                return src;
            }

            return default(TEnum);
        }

        public static EmvTagData ParseChipData(string tagData, IMsrLogger logger)
        {
            var parser = new RbaChipDataParser(logger);

            // The parser expects a whole tag-data message, so a fixed header and FS are prepended
            // to the raw tags. On failure the error is logged and an empty tag set is returned.
            if (parser.ParseTagDataMessage("33.00.000" + '\u001C' + tagData))
            {
                return new EmvTagData(parser.GetChipDataElements().AsReadOnly());
            }

            logger.LogMessage(MsrLogLevel.Error, "Failed to parse chip data");
            return new EmvTagData();
        }

        /// <summary>
        /// Splits data from start on FS bytes into at most numTokens strings, and the end of the
        /// array also closes a token. For example, "A&lt;FS&gt;B" with numTokens 3 gives "A", "B"
        /// and null. tailOffset ends just past the last separator consumed, so callers can keep
        /// reading from there.
        /// </summary>
        public static string[] GetResponseTokens(byte[] data, int start, int numTokens, out int tailOffset)
        {
            var results = new string[numTokens];
            var idx = 0;
            int indexOfLastSplitChar;
            tailOffset = indexOfLastSplitChar = start;
            while (idx < numTokens && tailOffset <= data.Length)
            {
                if (tailOffset == data.Length || data[tailOffset] == 0x1C)
                {
                    results[idx] = UppEncoding.GetString(data, indexOfLastSplitChar, tailOffset - indexOfLastSplitChar);
                    indexOfLastSplitChar = tailOffset + 1;
                    idx++;
                }

                tailOffset++;
            }
            return results;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Encoding GetUppEncoding()
        {
            // Code page 28591 is ISO-8859-1, which maps each byte to exactly one character and
            // back.
            return Encoding.GetEncoding(28591);
        }

        internal static SecretString AsciiToSecretString(this String source)
        {
            return (SecretString)Encoding.ASCII.GetBytes(source);
        }

        public static string FormatApplicationVersion(this string version)
        {
            // Pads a one-digit major part with a leading zero, so 1.2.3 becomes 01.2.3.
            if (version.Split(new[] { "." }, StringSplitOptions.None)[0].Length == 1)
            {
                return "0" + version;
            }

            return version;
        }

        public static bool IsValidPinData(this string pinData)
        {
            // Valid PIN data must be longer than the 20-character KSN that callers split off its
            // end.
            return (!String.IsNullOrEmpty(pinData)) && pinData.Length > 20;
        }

        public static string FormatDeviceAttributeVersion(string rawVersion)
        {
            // A four-character raw version becomes vMM.mm, so 0123 becomes v01.23. Other lengths
            // pass through unchanged.
            if (rawVersion.Length != 4)
            {
                return rawVersion;
            }

            var version = new StringBuilder(6);
            version.Append('v');
            version.Append(rawVersion, 0, 2);
            version.Append('.');
            version.Append(rawVersion, 2, 2);

            return version.ToString();
        }

        public static MsrOperationResult GetOperationResult(this AuthorizationStatus status)
        {
            // Approved statuses are checked first. Any status not listed below maps to
            // UnknownError.
            if (status.IsApproved())
            {
                return MsrOperationResult.Success;
            }

            switch (status)
            {
                case AuthorizationStatus.Offline:
                case AuthorizationStatus.Local:
                    return MsrOperationResult.HostOffline;
                case AuthorizationStatus.Online:
                case AuthorizationStatus.OnlineReferral:
                case AuthorizationStatus.InvalidPin:
                case AuthorizationStatus.OnlineDeclineInvalidPIN:
                case AuthorizationStatus.OnlineDeclineTryContact:
                case AuthorizationStatus.OnlineDeclineTryElevateCVM:
                    return MsrOperationResult.HostDecline;
                default:
                    return MsrOperationResult.UnknownError;
            }
        }

        public static UppPaymentType GetForcedUppPaymentType(string forcedCardType)
        {
            if (string.IsNullOrEmpty(forcedCardType))
            {
                return UppPaymentType.UNKNOWN;
            }

            // Matching is case-sensitive, so "Debit" gives UNKNOWN.
            switch (forcedCardType)
            {
                case "debit":
                    return UppPaymentType.DEBIT;

                case "credit":
                    return UppPaymentType.CREDIT;

                case "ebtcash":
                    return UppPaymentType.EBT_CASH;

                case "ebtfood":
                    return UppPaymentType.EBT_FOOD_STAMP;

                case "gc":
                    return UppPaymentType.STORE_CHARGE;

                default:
                    return UppPaymentType.UNKNOWN;
            }
        }

        internal static SecretString FormatTokenTrack2(byte[] token, string isvIdentifier)
        {
            if (token == null)
                throw new ArgumentNullException(nameof(token));

            if (string.IsNullOrEmpty(isvIdentifier))
                throw new ArgumentNullException(nameof(isvIdentifier));

            // Produces the ASCII text identifier:base64(token). For example, bytes 01 02 with
            // identifier X give X:AQI=.
            return Utils.AsciiToSecretString(isvIdentifier + ":" + Convert.ToBase64String(token));
        }
	}
}
