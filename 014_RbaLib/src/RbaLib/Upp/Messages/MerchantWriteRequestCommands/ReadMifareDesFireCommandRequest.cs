using System;
using System.Text;
using MsrLib;

namespace RbaLib.Upp.Messages.MerchantWriteRequestCommands
{
    /// <summary>Value object for MIFARE DESFire data read request</summary>
    /// <remarks>See PN532_64-page RF interface manual for details about how to generate the request to obtain the information needed</remarks>
    /// <remarks>See ACR1222 User Manual for details about how to mine the information</remarks>
    internal class ReadMifareDesFireCommandRequest : MerchantCommandRequest
    {
        private const int MinFileId = 0;
        private const int MaxFileId = 31;

        private const int MinOffset = 0;
        /// <summary>
        /// 16777215 is 0xFFFFFF, the largest value that fits the six hex digits used for offset and
        /// length.
        /// </summary>
        private const int MaxOffset = 16777215;

        private const int MinBytesToRead = 0;
        private const int MaxBytesToRead = 16777215;

        /// <summary>The short ID of the file that the MIFARE DESFire data resides</summary>
        public int FileId { get; }
        /// <summary>Memory offset from the beginning of the file space for the read starts</summary>
        public int Offset { get; }
        /// <summary>The number of bytes to read</summary>
        public int BytesToRead { get; }

        /// <summary>Creates a new instance of the MIFARE DESFire read data command request</summary>
        /// <param name="fileId">The short ID (hexidecimal numbers 00 - 1F) for the file containing the data</param>
        /// <param name="offset">Memory offset from the beginning of the file space for the read starts</param>
        /// <param name="bytesToRead">The number of bytes to read</param>
        /// <param name="notificationsEnabled">Whether or not to enable UPP notifications</param>
        /// <param name="cardIndexNumber">Card Index Number, typically 0, but could be 0 - 9 If you are dealing with a multi-controller slot</param>
        /// <param name="commandId">Command ID, if applicable; for the echoing of the command response landing in the response to the same memory space of a read/write/program command</param>
        public ReadMifareDesFireCommandRequest(int fileId, int offset, int bytesToRead, bool notificationsEnabled = false, int cardIndexNumber = 0, string commandId = "00")
            : base(MerchantDataWriteRequest.CommandType.Read, notificationsEnabled, cardIndexNumber, commandId)
        {
            // The file ID is sent as two hex digits, from 00 to 1F.
            if (fileId < MinFileId || fileId > MaxFileId) { throw new ArgumentOutOfRangeException(string.Format("The DESFire file ID must be between {0} and {1}: {2}", MinFileId, MaxFileId, fileId)); }
            if (offset < MinOffset || offset > MaxOffset) { throw new ArgumentOutOfRangeException(string.Format("The DESFire file offset must be between {0} and {1}: {2}", MinOffset, MaxOffset, offset)); }
            if (bytesToRead < MinBytesToRead || bytesToRead > MaxBytesToRead) { throw new ArgumentOutOfRangeException(string.Format("The bytes to read must be between {0} and {1}: {2}", MinBytesToRead, MaxBytesToRead, bytesToRead)); }

            FileId = fileId;
            Offset = offset;
            BytesToRead = bytesToRead;
        }

        /// <summary>Allow a derived class to add more data</summary>
        protected override ByteArrayBuilder SerializeToBuilder(Encoding messageEncoding)
        {
            // The payload is the file ID as 2 hex digits, the offset as 6 and the length as 6. For
            // example, file 1, offset 32, 100 bytes gives "01000020000064".
            return base.SerializeToBuilder(messageEncoding)
                .Append(FileId.ToString("X2"))
                .Append(Offset.ToString("X6"))
                .Append(BytesToRead.ToString("X6"));
        }
    }
}
