using System;
using MsrLib.Logging;
using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages
{
    /// <summary>
    /// This class represents a "25." UPP message - the Terms and Conditions Response
    /// </summary>
    internal class TermsAndConditionsResponse : UppMessage
    {
        /// <summary>
        /// Members take the ASCII value of the character the terminal sends, so a raw byte can be
        /// cast straight to the enum.
        /// </summary>
        public enum SignatureOnAcceptStatus
        {
            Unknown = 0x00,
            Ok = '0',
            FormNotFound = '1',
            TextNotFound = '2',
            InvalidFormat = '9'
        }


        /// <summary>
        /// Values are the ASCII codes of the exit key characters, so the received byte casts
        /// directly.
        /// </summary>
        public enum ExitKeyId
        {
            Unknown = 0x00,
            Accept = '@',
            Decline = 'B'
        }

        // This static member reduces memory allocation costs since there is only one unique
        // terms and conditions response prefix
        public static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("25.");

        // 25.<SIG_FORM_DATA>[FS]<EXIT_KEY_ID>
        private const int MinimumSize = 4;
        /// <summary>
        /// Both fields are fixed at construction.
        /// </summary>
        private readonly SignatureOnAcceptStatus _signatureStatus;
        private readonly ExitKeyId _keyId;

        /// <summary>
        /// Status of the signature on accept request
        /// </summary>
        public SignatureOnAcceptStatus SignatureStatus
        {
            get { return _signatureStatus; }
        }


        public ExitKeyId KeyId
        {
            get { return _keyId; }
        }

        /// <summary>
        /// The base id is TermsAndConditionsRequest, the same id the request uses.
        /// </summary>
        public TermsAndConditionsResponse(SignatureOnAcceptStatus signatureStatus, ExitKeyId keyId)
            : base(UppMessageId.TermsAndConditionsRequest)
        {
            _signatureStatus = signatureStatus;
            _keyId = keyId;
        }

        /// <summary>
        /// Determines whether the specified array contains a valid TermsAndConditionsResponse message
        /// </summary>
        /// <param name="data">A 25 message</param>
        /// <returns></returns>
        public static bool Filter(byte[] data)
        {
            return Filter(data, Prefix);
        }

        /// <summary>
        /// Builds a TermsAndConditionsResponse message from a serialized array taken from the instrument.
        /// If the data does not begin with the "25." string required for a valid Terms and Conditions Response,
        /// then the routine throws.  Otherwise, the signature status and exit key populate the
        /// TermsAndConditionsResponse object.
        /// </summary>
        /// <param name="messageEncoding">Characters to Bytes / Bytes to Characters converter</param>
        /// <param name="data">Raw serialized array from the terminal</param>
        /// <param name="logger">The MSR logger instance to log messages to.</param>
        /// <returns>The parsed message</returns>
        public static TermsAndConditionsResponse Parse(System.Text.Encoding messageEncoding, byte[] data, IMsrLogger logger)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            // Four bytes is the "25." prefix plus the one-character signature status, the only
            // part the parse requires.
            if (data.Length < MinimumSize)
                throw new ArgumentOutOfRangeException(string.Format("Set variable response must be {0} bytes",
                                                                    MinimumSize));

            if (!data.StartsWith(Prefix))
                throw new ArgumentException(
                    "Message header is incorrect - require 25.");

            // The status byte sits right after the prefix at offset 3; an unlisted character
            // becomes Unknown and is logged rather than thrown.
            var signatureResult = Utils.GetEnumValue((SignatureOnAcceptStatus)data[3]);
            if (signatureResult == SignatureOnAcceptStatus.Unknown)
            {
                logger.LogMessage(MsrLogLevel.Warning, "Warning: Unknown signature on accept status: {0}", (char)data[3]);
            }

            ExitKeyId keyId;
            // The exit key is read from offset 5, after the field separator, as a single byte; a reply
            // of five bytes or fewer has no key and yields Unknown without a warning, and any bytes
            // after offset 5 are ignored.
            if (data.Length > MinimumSize + 1)
            {
                keyId = Utils.GetEnumValue((ExitKeyId)data[MinimumSize + 1]);
                if (keyId == ExitKeyId.Unknown)
                {
                    logger.LogMessage(MsrLogLevel.Warning, "Warning: Unknown exit key ID: {0}", (char)data[MinimumSize + 1]);
                }
            }
            else
            {
                keyId = ExitKeyId.Unknown;
            }

            return new TermsAndConditionsResponse(signatureResult, keyId);
        }
    }
}
