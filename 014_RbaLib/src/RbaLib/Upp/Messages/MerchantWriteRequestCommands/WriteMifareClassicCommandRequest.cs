using System;
using System.Text;
using MsrLib;
using static RbaLib.Upp.Messages.ContactlessModeRequest;

namespace RbaLib.Upp.Messages.MerchantWriteRequestCommands
{
    /// <summary>Value object for MIFARE Classic data write request</summary>
    /// <remarks>See PN532_64-page RF interface manual for details about how to generate the request to obtain the information needed</remarks>
    /// <remarks>See ACR1222 User Manual for details about how to mine the information</remarks>
    internal sealed class WriteMifareClassicCommandRequest : MerchantCommandRequest
    {
        /// <summary>
        /// This is a private copy, so later changes to the caller's array do not alter the request.
        /// </summary>
        private readonly byte[] _data;

        /// <summary>Sector index</summary>
        public uint SectorIndex { get; }
        /// <summary>Block index</summary>
        public uint BlockIndex { get; }
        /// <summary>Data to be written; will always be 16 bytes (will ignore data given that is longer than 16 bytes)</summary>
        public byte[] Data
        {
            // Returns a fresh copy on each get, so callers cannot modify the stored block.
            get
            {
                var ret = new byte[_data.Length];
                Array.Copy(_data, ret, _data.Length);
                return ret;
            }
        }

        /// <summary>ctor</summary>
        /// <param name="cardType">MIFARE card type; if not classic 1k or 4k, throws ArgumentException</param>
        /// <param name="sectorIndex">Sector to write to, may not be 0 (first sector) such that card creation is not supported and to keep the end user from bricking a card</param>
        /// <param name="blockIndex">Block to write to, may not be 0 (first block in the sector) to keep the end user from bricking a card</param>
        /// <param name="data">Data to be written, must be 16 bytes</param>
        /// <param name="notificationsEnabled">Whether or not to enable UPP notifications</param>
        /// <param name="cardIndexNumber">Card Index Number, typically 0, but could be 0 - 9 If you are dealing with a multi-controller slot</param>
        /// <param name="commandId">Command ID, if applicable; for the echoing of the command response landing in the response to the same memory space of a read/write/program command</param>
        public WriteMifareClassicCommandRequest(MifareCardType cardType, uint sectorIndex, uint blockIndex, byte[] data, bool notificationsEnabled = false, int cardIndexNumber = 0, string commandId = "00")
            : base(MerchantDataWriteRequest.CommandType.Write, notificationsEnabled, cardIndexNumber, commandId)
        {
            // The sector and block ranges match those of the read request for the same card type.
            if (cardType == MifareCardType.Classic1k)
            {
                if (sectorIndex < 0 || sectorIndex > 15) { throw new ArgumentOutOfRangeException(string.Format("The sector index must be in the range of {0} and {1}: {2}", 0, 15, sectorIndex)); } // If this changes, update the documentation for how to "fix and try again"
                if (blockIndex < 0 || blockIndex > 3) { throw new ArgumentOutOfRangeException(string.Format("The block index must be in the range of {0} and {1}: {2}", 0, 3, blockIndex)); } // If this changes, update the documentation for how to "fix and try again"
            }
            else if (cardType == MifareCardType.Classic4k)
            {
                if (sectorIndex < 0 || sectorIndex > 39) { throw new ArgumentOutOfRangeException(string.Format("The sector index must be in the range of {0} and {1}: {2}", 0, 39, sectorIndex), "sectorIndex"); } // If this changes, update the documentation for how to "fix and try again"
                if (sectorIndex <= 31)
                {
                    if (blockIndex < 0 || blockIndex > 3) { throw new ArgumentOutOfRangeException(string.Format("The block index must be in the range of {0} and {1}: {2}", 0, 3, blockIndex), "blockIndex"); } // If this changes, update the documentation for how to "fix and try again"
                }
                else
                {
                    if (blockIndex < 0 || blockIndex > 15) { throw new ArgumentOutOfRangeException(string.Format("The block index must be in the range of {0} and {1}: {2}", 0, 15, blockIndex), "blockIndex"); } // If this changes, update the documentation for how to "fix and try again"
                }
            }
            else
            {
                throw new ArgumentException(string.Format("Card type {0} is not a MIFARE classic card", cardType), "cardType");
            }
            // Writing sector 0 block 0 is refused on both card types. The card type checks run
            // first, so an invalid card type is reported ahead of this.
            if (sectorIndex == 0 && blockIndex == 0) { throw new ArgumentOutOfRangeException(string.Format("Sector {0} Block {1} may not be written on MIFARE Classic 1K and 4K cards", sectorIndex, blockIndex), "sectorIndex"); } // If this changes, update the documentation for how to "fix and try again"
            if (data == null) { throw new ArgumentNullException("data"); }
            // Exactly 16 bytes, one Classic block, are required, so the copy below always takes
            // the whole array.
            if (data.Length != 16) { throw new ArgumentOutOfRangeException(string.Format("The block data must be {0}: {1}", 16, data.Length)); } // If this changes, update the documentation for how to "fix and try again"
            SectorIndex = sectorIndex;
            BlockIndex = blockIndex;
            _data = new byte[16];
            Array.Copy(data, _data, _data.Length); //  The value of data is constrained to be 16 bytes above, so no possibility of overrun exception, ignoring excess bytes.
        }

        /// <summary>Allow a derived class to add more data</summary>
        /// <param name="messageEncoding"></param>
        /// <returns></returns>
        protected override ByteArrayBuilder SerializeToBuilder(Encoding messageEncoding)
        {
            // The payload is the sector and block as 2 hex digits each, then the 16 data bytes as
            // hex.
            return base.SerializeToBuilder(messageEncoding)
                .Append(SectorIndex.ToString("X2"))
                .Append(BlockIndex.ToString("X2"))
                .Append(HexUtil.HexFromBytes(Data));
        }
    }
}
