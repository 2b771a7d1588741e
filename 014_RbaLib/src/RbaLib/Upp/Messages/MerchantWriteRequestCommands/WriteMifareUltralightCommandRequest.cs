using System;
using System.Text;
using MsrLib;
using static RbaLib.Upp.Messages.ContactlessModeRequest;

namespace RbaLib.Upp.Messages.MerchantWriteRequestCommands
{
    /// <summary>Value object for MIFARE Ultralight data write request</summary>
    /// <remarks>See PN532_64-page RF interface manual for details about how to generate the request to obtain the information needed</remarks>
    /// <remarks>See ACR1222 User Manual for details about how to mine the information</remarks>
    internal sealed class WriteMifareUltralightCommandRequest : MerchantCommandRequest
    {
        /// <summary>
        /// This is a private copy, so later changes to the caller's array do not alter the request.
        /// </summary>
        private readonly byte[] _data;

        /// <summary>Page address</summary>
        public int PageAddress { get; }

        /// <summary>Data to be written; will always be 4 bytes</summary>
        public byte[] Data
        {
            // Returns a fresh copy on each get, so callers cannot modify the stored page.
            get
            {
                var ret = new byte[_data.Length];
                Array.Copy(_data, ret, _data.Length);
                return ret;
            }
        }

        /// <summary>ctor</summary>
        /// <param name="pageAddress">Page to write to, must be between 0 and 15</param>
        /// <param name="data">Data to be written, must be 4 bytes</param>
        /// <param name="notificationsEnabled">Whether or not to enable UPP notifications</param>
        /// <param name="cardIndexNumber">Card Index Number, typically 0, but could be 0 - 9 If you are dealing with a multi-controller slot</param>
        /// <param name="commandId">Command ID, if applicable; for the echoing of the command response landing in the response to the same memory space of a read/write/program command</param>
        public WriteMifareUltralightCommandRequest(int pageAddress, byte[] data, bool notificationsEnabled = false, int cardIndexNumber = 0, string commandId = "00")
            : base(MerchantDataWriteRequest.CommandType.Write, notificationsEnabled, cardIndexNumber, commandId)
        {
            if (pageAddress < 0 || pageAddress > 15) { throw new ArgumentOutOfRangeException(string.Format("The page address must be between {0} and {1}: {2}", 0, 15, pageAddress)); } // If this changes, update the documentation for how to "fix and try again"
            if (data == null) { throw new ArgumentNullException("data"); }
            // Exactly 4 bytes, one Ultralight page, are required. That matches the 4-byte data
            // field parsed from the reply.
            if (data.Length != 4) { throw new ArgumentOutOfRangeException(string.Format("MIFARE Ultralight data must be {0} bytes: {1}", 4, data.Length)); } // If this changes, update the documentation for how to "fix and try again"
            PageAddress = pageAddress;
            _data = new byte[4];
            Array.Copy(data, _data, _data.Length); //  The value of data is constrained to be 4 bytes above, so no possibility of overrun exception.
        }

        /// <summary>Allow a derived class to add more data</summary>
        /// <param name="messageEncoding"></param>
        /// <returns></returns>
        protected override ByteArrayBuilder SerializeToBuilder(Encoding messageEncoding)
        {
            // The payload is the page as 2 hex digits followed by the 4 data bytes as 8 hex
            // characters.
            return base.SerializeToBuilder(messageEncoding)
                .Append(PageAddress.ToString("X2"))
                .Append(HexUtil.HexFromBytes(Data));
        }
    }
}
