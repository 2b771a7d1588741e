using System;
using System.Text;
using MsrLib;
using static RbaLib.Upp.Messages.ContactlessModeRequest;

namespace RbaLib.Upp.Messages.MerchantWriteRequestCommands
{
    /// <summary>Value object for MIFARE Ultralight data read request</summary>
    /// <remarks>See PN532_64-page RF interface manual for details about how to generate the request to obtain the information needed</remarks>
    /// <remarks>See ACR1222 User Manual for details about how to mine the information</remarks>
    internal sealed class ReadMifareUltralightCommandRequest : MerchantCommandRequest
    {
        /// <summary>Page address</summary>
        public int PageAddress { get; }

        /// <summary>ctor</summary>
        /// <param name="pageAddress">Page to read from, must be between 0 and 15</param>
        /// <param name="notificationsEnabled">Whether or not to enable UPP notifications</param>
        /// <param name="cardIndexNumber">Card Index Number, typically 0, but could be 0 - 9 If you are dealing with a multi-controller slot</param>
        /// <param name="commandId">Command ID, if applicable; for the echoing of the command response landing in the response to the same memory space of a read/write/program command</param>
        public ReadMifareUltralightCommandRequest(int pageAddress, bool notificationsEnabled = false, int cardIndexNumber = 0, string commandId = "00")
            : base(MerchantDataWriteRequest.CommandType.Read, notificationsEnabled, cardIndexNumber, commandId)
        {
            // The page goes out as two hex digits. This constructor allows pages 0-15 only.
            if (pageAddress < 0 || pageAddress > 15) { throw new ArgumentOutOfRangeException(string.Format("The page address must be between {0} and {1}: {2}", 0, 15, pageAddress)); } // If this changes, update the documentation for how to "fix and try again"
            PageAddress = pageAddress;
        }

        /// <summary>Allow a derived class to add more data</summary>
        /// <param name="messageEncoding"></param>
        /// <returns></returns>
        protected override ByteArrayBuilder SerializeToBuilder(Encoding messageEncoding)
        {
            return base.SerializeToBuilder(messageEncoding)
                .Append(PageAddress.ToString("X2"));
        }
    }
}
