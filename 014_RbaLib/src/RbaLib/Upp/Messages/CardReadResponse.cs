/*
 * Parses the device's 23.x reply that ends card polling into an immutable object holding the exit
 * status, entry source, track data, pressed button and extra data. Parse checks the length and the
 * "23." prefix, then reads the status from byte 3. When nothing follows the status it returns a
 * status-only object. Otherwise it reads the source from byte 4, logs both, and splits the
 * remaining bytes on field separators. Filter lets a caller test the prefix before calling Parse.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using MsrLib;
using RbaLib.Upp.Enums;
using RbaLib.Upp.Utilities;
using MsrLib.Logging;
using MsrLib.Util;

namespace RbaLib.Upp.Messages
{
    // Card Read Response - used to indicate the end of the polling process
    internal class CardReadResponse : UppMessage
    {
        #region Enumerations

        // Indicates how the polling process ended:
        public enum ExitType
        {
            /// <summary>
            /// Each member's value is the character code of its wire byte, so casting the status
            /// byte straight to ExitType yields the member: byte 0x33 ('3') becomes ButtonPressed.
            /// Unknown is 0, which no listed wire character uses.
            /// </summary>
            [Description("Unknown")]
            Unknown = 0,

            //  - card is presented
            [Description("Good Read")]
            GoodRead = '0',

            //  - card is damaged
            [Description("Bad Read")]
            BadRead = '1',

            //  - customer canceled the read request
            [Description("Customer Canceled")]
            Canceled = '2',

            //  - button pressed
            [Description("Button pressed")]
            ButtonPressed = '3',

            //  - contactless brand transaction limit exceeded
            [Description("Contactless brand transaction limit exceeded")]
            ContactlessBrandLimitExceeded = '4',

            //  - maximum contactless transaction limit exceeded
            [Description("Maximum contactless transaction limit exceeded")]
            ContactlessMaxLimitExceeded = '5',

            //  - key pressed resulted in an invalid prompt
            [Description("Invalid prompt")]
            InvalidPrompt = '6',

            //  - encryption failed
            [Description("Encryption failed")]
            EncryptionFailed = '7',

            //  - bad key card
            [Description("Bad key card")]
            BadKeyCard = '8',

            //  - invalid request format or operation is not allowed at this time
            [Description("Invalid 23.x request format and/or not allowed at this time")]
            InvalidRequest = '9',

            //  - application blocked
            [Description("Bad - application blocked")]
            BadAppBlocked = 'B',

            //  - more than one contactless cards tapped
            [Description("Contactless card collision (more than one contactless cards tapped)")]
            ContactlessCollision = 'C',

            //  - the requested form number or name is invalid
            [Description("Invalid form number or name")]
            InvalidFormName = 'F',

            //  - the interface to be used needs to be switched
            [Description("Interface for payment requested to be switched")]
            SwitchPaymentInterface = 'I',

            // - no match found in terminal AID table
            [Description("Bad - no AID match")]
            NoAidMatch = 'N',

            //  - at least one specified reader is disabled
            [Description("At least one specified reader is disabled")]
            ReaderDisabled = 'R',

            // Too many contactless taps
            [Description("Too many contactless taps")]
            TooManyTaps = 'T',

            //  - card blocked
            [Description("Bad - card blocked")]
            CardBlocked = 'X'
        }

        #endregion

        /// <summary>
        /// Encoded with the shared UPP encoding and compared against the first three bytes of a
        /// message in both Filter and Parse.
        /// </summary>
        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("23.");

        private readonly ExitType _status;
        private readonly UppCardSource _cardSource;
        /// <summary>
        /// The track fields are null when no track data was parsed. The status-only constructor
        /// also leaves Track3 and ExtraData null, while Parse's longer path sets them to empty
        /// strings.
        /// </summary>
        private readonly SecretString _track1;
        private readonly SecretString _track2;
        private readonly string _track3;
        /// <summary>
        /// '\0' when the response did not come from a button press.
        /// </summary>
        private readonly char _buttonId;
        private readonly string _extraData;

        /// <summary>
        /// Three prefix bytes plus the status byte; a message of exactly this length carries only a
        /// status.
        /// </summary>
        private const int MinimumSize = 4;

        #region Properties

        public ExitType Status
        {
            get { return _status; }
        }

        public UppCardSource CardSource
        {
            get { return _cardSource; }
        }

        public SecretString Track1
        {
            get { return _track1; }
        }

        public SecretString Track2
        {
            get { return _track2; }
        }

        public string Track3
        {
            get { return _track3; }
        }

        public char ButtonId
        {
            get { return _buttonId; }
        }

        public string ExtraData
        {
            get { return _extraData; }
        }

        #endregion

        /// <summary>
        /// Used for status-only replies: source Unknown, no tracks, a '\0' button, and null Track3
        /// and ExtraData.
        /// </summary>
        public CardReadResponse(ExitType status)
            : this(status, UppCardSource.Unknown, null, null, null, '\0', null)
        {
        }

        public CardReadResponse(ExitType status, UppCardSource source, SecretString track1, SecretString track2, string track3, char buttonId, string extraData)
            : base(UppMessageId.CardReadRequest)
        {
            _status = status;
            _cardSource = source;
            _track1 = track1;
            _track2 = track2;
            _track3 = track3;
            _buttonId = buttonId;
            _extraData = extraData;
        }

        /// <summary>
        /// Tests only that data begins with "23." through the base Filter; it does not check the
        /// length, so Parse may still throw.
        /// </summary>
        public static bool Filter(byte[] data)
        {
            return Filter(data, Prefix);
        }

        /// <summary>
        /// Throws ArgumentNullException for null data, ArgumentOutOfRangeException for fewer than 4
        /// bytes, and ArgumentException for a wrong prefix. A 4-byte message returns before any
        /// logging. messageEncoding is used only to decode the track section from byte 5 on.
        /// </summary>
        public static CardReadResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (data.Length < MinimumSize)
            {
                throw new ArgumentOutOfRangeException(string.Format("Card read response data must be at least {0} bytes: {1}", MinimumSize, data.Length));
            }

            if (!data.StartsWith(Prefix))
            {
                throw new ArgumentException("Message header is incorrect - require " + Encoding.ASCII.GetString(Prefix));
            }

            // Byte 3 is the exit type; the raw cast is passed through GetEnumValue.
            var status = ((ExitType)data[3]).GetEnumValue();
            if (data.Length == MinimumSize)
            {
                return new CardReadResponse(status);
            }

            // Byte 4 holds the entry source; for a button press the same byte is also read as the
            // button id below.
            var cardSource = ((UppCardSource)data[4]).GetEnumValue();

            // Log the meaning of the exit type from the device.
            LogCardReadStatus(logger, (char)data[3], status, cardSource);

            // Parse the response based on the device exit type.
            char buttonId;
            SecretString track1, track2;
            string track3, extraData;

            if (data.Length > 4)
            {
                // A button press carries no tracks: byte 4 becomes ButtonId, the tracks stay null,
                // and Track3 and ExtraData stay empty.
                if (status == ExitType.ButtonPressed)
                {
                    buttonId = (char)data[4];
                    track1 = null;
                    track2 = null;
                    track3 = string.Empty;
                    extraData = string.Empty;
                }
                else
                {
                    buttonId = '\0';

                    // Everything after byte 4 is split on the field separator into track 1, track
                    // 2, track 3 and extra data, in that order. For example "23.0" + source +
                    // "T1<FS>T2" yields two values, so Track3 and ExtraData become empty strings.
                    // A 5-byte message yields one empty value, so Track1 is built from an empty
                    // string.
                    var values = messageEncoding.GetString(data, 5, data.Length - 5).Split((char)RbaConstants.FieldSeparator);
                    // Split returns at least one element, so values[0] exists. Only tracks 1 and 2
                    // are wrapped as SecretString; track 3 and extra data stay plain strings.
                    track1 = values[0].AsciiToSecretString();
                    track2 = (values.Length > 1) ? values[1].AsciiToSecretString() : null;
                    track3 = (values.Length > 2) ? values[2] : string.Empty;
                    extraData = (values.Length > 3) ? values[3] : string.Empty;
                }
            }
            else
            {
                buttonId = '\0';
                track1 = null;
                track2 = null;
                track3 = string.Empty;
                extraData = string.Empty;
            }

            return new CardReadResponse(status, cardSource, track1, track2, track3, buttonId, extraData);
        }

        /// <summary>
        /// Writes a verbose log line with the raw status character, the ExitType's Description text
        /// and the source's description. If no description is found, the text falls back to
        /// "Unknown".
        /// </summary>
        private static void LogCardReadStatus(IMsrLogger logger, char exitTypeValue, ExitType exitType, UppCardSource cardSource)
        {
            string exitTypeMessage;
            if (!DescriptionUtilities.TryGetDescription(exitType, out exitTypeMessage))
            {
                exitTypeMessage = ExitType.Unknown.ToString();
            }

            logger.LogMessage(MsrLogLevel.Verbose, "Card read response exit type is {0} which is [{1}] with entry mode [{2}]",
                exitTypeValue, exitTypeMessage, cardSource.GetDescription());
        }
    }
}
