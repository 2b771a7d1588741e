/*
 * Parses the ASCII payload of a read command response into a Write-typed MIFARE Ultralight
 * response. The payload is two hex characters of page address followed by eight hex characters of
 * page data. Parse checks the length, then checks each part against a hex pattern, and only then
 * converts it. The notification flag, card index and command ID are copied unchanged from the
 * source into the private constructor.
 */
using System;
using System.Text.RegularExpressions;

namespace RbaLib.Upp.Messages.MerchantWriteResponseCommands
{
    /// <summary>Value object for MIFARE Ultralight data write response from merchant</summary>
    internal sealed class WriteMifareUltralightCommandResponse : MerchantCommandResponse
    {
        private const int PageAddressIndex = 0;
        private const int PageAddressLength = 2;
        private const int DataIndex = PageAddressIndex + PageAddressLength;
        private const int DataLength = 4;
        private const int AsciiDataLength = DataLength + DataLength;
        /// <summary>
        /// The total is 10 characters: 2 for the address plus 4 + 4, which is 8 hex characters for
        /// 4 data bytes. AsciiDataLength and DataIndex express the same layout.
        /// </summary>
        private const int RequiredLength = PageAddressLength + DataLength + DataLength;

        /// <summary>Page Address</summary>
        public int PageAddress { get; }

        /// <summary>Block data received from card</summary>
        public string AsciiData { get; }

        /// <summary>
        /// These bytes are decoded from the 8-character hex data that follows the address.
        /// </summary>
        public byte[] Data { get; }

        /// <summary>
        /// The constructor is private, so instances come only from Parse, and the command type is
        /// always Write.
        /// </summary>
        private WriteMifareUltralightCommandResponse(bool notificationsEnabled, int cardIndexNumber, string commandId, int pageAddress, string asciiData, byte[] data)
            : base(MerchantDataWriteResponse.CommandType.Write, notificationsEnabled, cardIndexNumber, commandId)
        {
            PageAddress = pageAddress;
            AsciiData = asciiData;
            Data = data;
        }

        public static WriteMifareUltralightCommandResponse Parse(ReadCommandResponse src)
        {
            if (src == null) { throw new ArgumentNullException("src"); }
            // For example, "0A01020304" passes with 10 characters; any other length throws before
            // the content is checked.
            if (src.AsciiData.Length != RequiredLength) { throw new ArgumentOutOfRangeException("AsciiData", string.Format("MIFARE Ultralight data must be {0} bytes", RequiredLength)); }
            var hexDataRegex = new Regex("^[a-fA-F0-9]+$");
            // The address is checked against the hex pattern first, so a bad address fails with a
            // FormatException that shows the offending text.
            var addrString = src.AsciiData.Substring(0, 2);
            if (!hexDataRegex.IsMatch(addrString)) { throw new FormatException("Page address [" + addrString + "] is not a hexidecimal integer value"); }
            // The address is read as base 16, so "0A" becomes 10; two characters cap it at 255.
            var addr = Convert.ToInt32(addrString, 16);
            // The rest of the string is the 8 data characters, and AsciiData keeps exactly these
            // without the address.
            var dataString = src.AsciiData.Substring(2);
            if (!hexDataRegex.IsMatch(dataString)) { throw new FormatException("Block data is not valid: [" + dataString + "]"); }
            var data = MsrLib.HexUtil.HexToBytes(dataString);
            return new WriteMifareUltralightCommandResponse(src.NotificationsEnabled, src.CardIndexNumber, src.CommandId, addr, dataString, data);
        }
    }
}
