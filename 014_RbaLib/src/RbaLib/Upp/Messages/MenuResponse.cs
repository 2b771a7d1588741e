/*
 * Decodes the device's reply to a menu request: the "35." prefix, one status character, and, for a
 * selection or key press, the chosen value in the bytes that follow. Unrecognized statuses and
 * missing values are logged rather than rejected.
 */
using System;
using System.Text;
using MsrLib.Logging;
using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages
{
    internal class MenuResponse : UppMessage
    {
        /// <summary>
        /// Values are the character codes of the digits sent in the status position; for example,
        /// ItemSelected is 48, the code of '0'.
        /// </summary>
        public enum MenuStatus : int
        {
            Unknown = 0,
            ItemSelected = 48,
            KeyPressed = 49,
            Cancel = 50,
            InvalidForm = 51,
            InvalidItemList = 52,
            InvalidSelectedIndex = 53,
            InvalidPrompt = 54,
            Declined = 57,
        };

        public static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("35.");

        private const int MinimumSize = 4;

        public MenuStatus Status { get; }

        public string Data { get; }

        public MenuResponse(MenuStatus status, string data)
            : base(UppMessageId.Menu)
        {
            // Data is never null; Parse passes an empty string when there is no payload.
            if (data == null) throw new ArgumentNullException("data");

            this.Status = status;
            this.Data = data;
        }

        public static bool Filter(byte[] data)
        {
            return UppMessage.Filter(data, Prefix);
        }

        public static MenuResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if (data.Length < MinimumSize)
            {
                throw new ArgumentOutOfRangeException(String.Format("Menu response must be at least {0} bytes", MinimumSize));
            }
            if (!data.StartsWith(Prefix))
            {
                throw new ArgumentException("Message header is incorrect - require 35.");
            }

            // The status character at offset 3 is decoded with the caller's encoding and then cast
            // by its character code; for example, '1' becomes KeyPressed (49).
            char statusChar = messageEncoding.GetChars(data, 3, 1)[0];
            var status = Utils.GetEnumValue<MenuStatus>((MenuStatus)statusChar);

            if (status == MenuStatus.Unknown)
            {
                logger.LogMessage(MsrLogLevel.Warning, "Unknown menu status: {0}", statusChar);
            }

            string payload = string.Empty;

            // Only these two statuses carry a value. For cancel, the invalid-input statuses or
            // declined, the rest of the message is ignored and Data stays empty.
            if ((status == MenuStatus.ItemSelected) || (status == MenuStatus.KeyPressed))
            {
                // A success status with nothing after it still returns a response, with empty Data
                // and a warning.
                if (data.Length > MinimumSize)
                {
                    payload = messageEncoding.GetString(data, 4, data.Length - 4);
                }
                else
                {
                    logger.LogMessage(MsrLogLevel.Warning, "Menu response status indicated success, but no value was present");
                }
            }
            
            return new MenuResponse(status, payload);
        }
    }
}
