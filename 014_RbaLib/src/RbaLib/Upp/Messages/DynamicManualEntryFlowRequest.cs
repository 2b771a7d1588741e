using System;
using System.Linq;
using System.Text;
using RbaLib.Upp.Utilities;
using MsrLib.Logging;
using MsrLib;

namespace RbaLib.Upp.Messages
{
    /// <summary>
    /// The Dynamic Manual Entry Flow 19.x message will be used to
    /// dynamically create and display a PIN Pad Manual Entry flow to gather QSR data.
    /// The message can be used to initiate a Manual Entry process as well as
    /// re-initiate the entry process based on card validation failures.
    /// </summary>
    internal class DynamicManualEntryFlowRequest : UppMessage
    {
        #region Constants

        private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("19.");
        private const string PrefixText = "19.";

        /// <summary>
        /// "19." (3) + origin, track 1, track 2 and layout (4) + counter (4) + at least one PAN
        /// length digit = 12.
        /// </summary>
        private const int MinimumSize = 12;

        #endregion

        #region Properties

        public char DataOrigin { get; private set; }
        public int Track1Status { get; private set; }
        public int Track2Status { get; private set; }
        public int LayoutId { get; private set; }
        public int Counter { get; private set; }
        public int PanLength { get; private set; }
        public string PanLeadingDigits { get; private set; }
        public string PanTrailingDigits { get; private set; }

        #endregion

        /// <summary>
        /// Only the counter is range-checked; the other numeric fields are stored as given.
        /// </summary>
        public DynamicManualEntryFlowRequest(char dataOrigin, int track1Status, int track2Status, int layoutId, int counter, int panLength, string panLeadingDigits, string panTrailingDigits)
            : base(UppMessageId.DynamicManualEntryFlow)
        {
            // The counter is expected to be able to be two digits, followed by two filler digits (00).
            // Attempt to let larger values into the constructor.
            if (counter < 0 || counter > 9999)
            {
                throw new ArgumentOutOfRangeException(string.Format("Counter is required to be between 0 and 9999: {0}", counter));
            }

            DataOrigin = dataOrigin;
            Track1Status = track1Status;
            Track2Status = track2Status;
            LayoutId = layoutId;
            Counter = counter;
            PanLength = panLength;
            // Null PAN parts become empty strings, so the properties are never null.
            PanLeadingDigits = panLeadingDigits ?? string.Empty;   // Not provided for re-keys
            PanTrailingDigits = panTrailingDigits ?? string.Empty;
        }

        public static bool Filter(byte[] data)
        {
            return Filter(data, Prefix);
        }

        public static DynamicManualEntryFlowRequest Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

            if (data.Length < MinimumSize)
            {
                throw new ArgumentOutOfRangeException(string.Format("Dynamic Manual Entry Flow request must be at least {0} bytes", MinimumSize));
            }

            if (!data.StartsWith(Prefix))
            {
                // This overload takes the second string as the parameter name, so PrefixText does
                // not appear in the message text.
                throw new ArgumentException("Message header is incorrect - require {0}", PrefixText);
            }

            // We have a valid message, parse out the data
            var messageContents = messageEncoding.GetString(data, 3, data.Length - 3);

            // First octet is Data Origin
            var dataOrigin = messageContents[0];

            // Second octet is Track 1 Status
            var track1Status = (int) char.GetNumericValue(messageContents[1]);
            // GetNumericValue returns -1 for a non-digit character, which is what these checks
            // catch.
            if (track1Status < 0)
            {
                throw new ArgumentOutOfRangeException(string.Format("Track 1 status has invalid integer value: [{0}]", messageContents[1]));
            }

            // Third octet is Track 2 Status
            var track2Status = (int) char.GetNumericValue(messageContents[2]);
            if (track2Status < 0)
            {
                throw new ArgumentOutOfRangeException(string.Format("Track 2 status has invalid integer value: [{0}]", messageContents[2]));
            }

            // Fourth octet is the Layout ID
            var layoutId = (int) char.GetNumericValue(messageContents[3]);
            if (layoutId < 0)
            {
                throw new ArgumentOutOfRangeException(string.Format("Layout ID has an invalid integer value: [{0}]", messageContents[3]));
            }

            // Next four octets are "counter", which in practice has been two digits followed by two bytes of
            // "filler" space; parse all four bytes and convert those to the counter.
            int counter;
            var counterString = messageContents.Substring(4, 4);
            // int.TryParse accepts leading and trailing white space, so "12  " parses as 12 and
            // "0100" as 100.
            if (!int.TryParse(counterString, out counter))
            {
                throw new ArgumentException(string.Format("Error: Could not parse counter: [{0}]", counterString));
            }

            // The remaining pieces are separated by field separators; the PAN length has no static length,
            // so it is taken from the first token.
            var tokens = messageContents.Split((char)RbaConstants.FieldSeparator);

            // Everything in the first token after the first eight characters is the PAN length.
            if (tokens[0].Length <= 8)
            {
                throw new ArgumentException("Error: PAN length is missing from Dynamic Manual Entry Flow Request");
            }

            int panLength;
            var panLengthString = tokens[0].Substring(8);
            if (!int.TryParse(panLengthString, out panLength))
            {
                throw new ArgumentException(string.Format("Error: The PAN length is not an integer value: [{0}]", panLengthString));
            }

            // Next two fields are the PAN leading and trailing digits.
            // Opt for empty values if we weren't given the relevant element.
            var leadingDigits = string.Empty;
            var trailingDigits = string.Empty;

            if (tokens.Length > 1)
            {
                leadingDigits = tokens[1];
            }

            if (tokens.Length > 2)
            {
                trailingDigits = tokens[2];
            }

            return new DynamicManualEntryFlowRequest(dataOrigin, track1Status, track2Status, layoutId, counter, panLength, leadingDigits, trailingDigits);
        }
    }
}
