/*
 * Turns a "11." status reply from the terminal into a read-only object that holds a status code,
 * the text on the display and the name of the form. Filter checks only the prefix. Parse checks
 * for null, a length of at least five bytes and the prefix, then decodes the two-character code at
 * offsets 3–4 through GetStatusCode. It splits any bytes after the code on the 0x1C separator into
 * display text and form name, and the results are passed to the constructor.
 */
using System;
using System.Text;
using MsrLib.Logging;
using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages
{
    /// <summary>
    /// This class represents a "11." UPP message - the Status Response
    /// </summary>
    internal class StatusResponse : UppMessage
    {
        // This static member reduces memory allocation costs since there is only one unique
        // status response prefix
        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("11.");

        // 11.<Status Code>
        private const int MinimumSize = 5;

        /// <summary>
        /// Statuses as defined in UPP docs
        /// </summary>
        public enum StatusCode
        {
            /// <summary>
            /// The enum's integer values run in order from 0 and are not the two-digit wire codes:
            /// "10" maps to PleaseSign, whose value is 9, and "99" maps to Idle, whose value is 22.
            /// Casting a number to this enum therefore gives the wrong status, and GetStatusCode
            /// must do the mapping.
            /// </summary>
            Unknown = 0x00,
            Offline,
            SlideInsertTapCard,
            TransactionType,
            EnterPin,
            Amount,
            Processing,
            ApprovedDeclined,
            BarcodeScan,
            PleaseSign,
            SignatureAccepted,
            CardInputCapture,
            CardInputDataAvailable,
            SelectLanguage,
            Advertising,
            Menu,
            Textbox,
            EMV,
            WIC,
            SmartCard,
            BarcodeBulkScan,
            SignatureCancelled,
            Idle
        }

        /// <summary>
        /// These fields are set only in the constructor, so an instance never changes after it is
        /// built.
        /// </summary>
        private readonly StatusCode _status;
        private readonly string _currentDisplayText;
        private readonly string _currentFormName;

        /// <summary>
        /// Gets the status reported by the terminal
        /// </summary>
        public StatusCode Status
        {
            get { return _status; }
        }

        /// <summary>
        /// Gets the text that currently displayed to the screen
        /// </summary>
        public string CurrentDisplayText
        {
            get { return _currentDisplayText; }
        }

        /// <summary>
        /// Gets the form name that is currently being displayed
        /// </summary>
        public string CurrentFormName
        {
            get { return _currentFormName; }
        }

        /// <summary>
        /// Stores the values as given, with no checks. Parse always passes non-null strings, using
        /// empty strings for missing parts.
        /// </summary>
        public StatusResponse(StatusCode status, string currentDisplayText, string currentFormName)
            : base(UppMessageId.StatusMessage)
        {
            _status = status;
            _currentDisplayText = currentDisplayText;
            _currentFormName = currentFormName;
        }

        /// <summary>
        /// Determines whether the specified array contains a valid StatusResponse message
        /// </summary>
        /// <param name="data">A 11 message</param>
        /// <returns></returns>
        public static bool Filter(byte[] data)
        {
            // Matches only the prefix and ignores length, so a bare three-byte "11." passes Filter
            // but makes Parse throw.
            return Filter(data, Prefix);
        }

        // The expected format of data is 11.<Status Code>[<Display Text>[FS<Form Name>]]
        public static StatusResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            // Five is the three-byte prefix plus the two-character status code.
            if (data.Length < MinimumSize)
                throw new ArgumentOutOfRangeException(
                    string.Format("Status response must be at least {0} bytes", MinimumSize));

            if (!data.StartsWith(Prefix))
                throw new ArgumentException(
                    string.Format("Message header is incorrect - require 11."));

            // Reads bytes 3 and 4 with the caller's encoding. For example, "11.99" gives "99",
            // which maps to Idle. An unlisted or non-numeric code such as "08" yields Unknown
            // instead of throwing.
            var code = GetStatusCode(messageEncoding.GetString(data, 3, 2));
            string text;
            string formName;

            // A reply of exactly five bytes carries only the code, so both strings are left empty.
            if (data.Length > MinimumSize)
            {
                // For example, "11.06APPROVED<0x1C>FORM1" splits into text "APPROVED" and form
                // "FORM1". With no separator the form name is empty. With more than one separator,
                // the pieces after the second are dropped.
                var textWithFormInfo =
                    messageEncoding
                        .GetString(data, MinimumSize, data.Length - MinimumSize)
                        .Split(new char[] { '\x001C' });

                text = textWithFormInfo[0];
                if (textWithFormInfo.Length > 1)
                    formName = textWithFormInfo[1];
                else
                    formName = string.Empty;
            }
            else
            {
                text = String.Empty;
                formName = String.Empty;
            }

            return new StatusResponse(code, text, formName);
        }

        /// <summary>
        /// Codes 08, 09, 23–98 and anything not two digits fall to the default and return Unknown.
        /// </summary>
        private static StatusCode GetStatusCode(string status)
        {
            switch (status)
            {
                case "00":
                    return StatusCode.Offline;
                case "01":
                    return StatusCode.SlideInsertTapCard;
                case "02":
                    return StatusCode.TransactionType;
                case "03":
                    return StatusCode.EnterPin;
                case "04":
                    return StatusCode.Amount;
                case "05":
                    return StatusCode.Processing;
                case "06":
                    return StatusCode.ApprovedDeclined;
                case "07":
                    return StatusCode.BarcodeScan;
                case "10":
                    return StatusCode.PleaseSign;
                case "11":
                    return StatusCode.SignatureAccepted;
                case "12":
                    return StatusCode.CardInputCapture;
                case "13":
                    return StatusCode.CardInputDataAvailable;
                case "14":
                    return StatusCode.SelectLanguage;
                case "15":
                    return StatusCode.Advertising;
                case "16":
                    return StatusCode.Menu;
                case "17":
                    return StatusCode.Textbox;
                case "18":
                    return StatusCode.EMV;
                case "19":
                    return StatusCode.WIC;
                case "20":
                    return StatusCode.SmartCard;
                case "21":
                    return StatusCode.BarcodeBulkScan;
                case "22":
                    return StatusCode.SignatureCancelled;
                case "99":
                    return StatusCode.Idle;
                default:
                    return StatusCode.Unknown;
            }
        }
    }
}
