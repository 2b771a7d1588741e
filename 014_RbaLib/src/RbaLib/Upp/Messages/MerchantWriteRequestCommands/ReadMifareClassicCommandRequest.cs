using System;
using System.Text;
using MsrLib;
using static RbaLib.Upp.Messages.ContactlessModeRequest;

namespace RbaLib.Upp.Messages.MerchantWriteRequestCommands
{
    /// <summary>Value object for MIFARE Classic data read request</summary>
    /// <remarks>See PN532_64-page RF interface manual for details about how to generate the request to obtain the information needed</remarks>
    /// <remarks>See ACR1222 User Manual for details about how to mine the information</remarks>
    internal sealed class ReadMifareClassicCommandRequest : MerchantCommandRequest
    {
        /// <summary>Sector index</summary>
        public uint SectorIndex { get; }
        /// <summary>Block index</summary>
        public uint BlockIndex { get; }

        /// <summary>ctor</summary>
        /// <param name="cardType">MIFARE card type</param>
        /// <param name="sectorIndex">Sector to read from, if card type is not Classic 1k or 4k, throws ArgumentException</param>
        /// <param name="blockIndex">Block to read from</param>
        /// <param name="notificationsEnabled">Whether or not to enable UPP notifications</param>
        /// <param name="cardIndexNumber">Card Index Number, typically 0, but could be 0 - 9 If you are dealing with a multi-controller slot</param>
        /// <param name="commandId">Command ID, if applicable; for the echoing of the command response landing in the response to the same memory space of a read/write/program command</param>
        public ReadMifareClassicCommandRequest(MifareCardType cardType, uint sectorIndex, uint blockIndex, bool notificationsEnabled = false, int cardIndexNumber = 0, string commandId = "00")
            : base(MerchantDataWriteRequest.CommandType.Read, notificationsEnabled, cardIndexNumber, commandId)
        {
            // The valid block range depends on card type and sector. A 1K card has sectors 0-15
            // with blocks 0-3. A 4K card has sectors 0-31 with 4 blocks each and sectors 32-39
            // with 16 blocks each.
            if (cardType == MifareCardType.Classic1k)
            {
                if (sectorIndex < 0 || sectorIndex > 15) { throw new ArgumentOutOfRangeException(string.Format("The sector index must be in the range of {0} and {1}: {2}", 0, 15, sectorIndex), "sectorIndex"); } // If this changes, update the documentation for how to "fix and try again"
                if (blockIndex < 0 || blockIndex > 3) { throw new ArgumentOutOfRangeException(string.Format("The block index must be in the range of {0} and {1}: {2}", 0, 3, blockIndex), "blockIndex"); } // If this changes, update the documentation for how to "fix and try again"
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
                // Only Classic 1K and 4K are accepted. Every other card type is rejected before
                // any state is set.
                throw new ArgumentException(string.Format("Card type {0} is not a MIFARE classic card", cardType), "cardType");
            }
            SectorIndex = sectorIndex;
            BlockIndex = blockIndex;
        }

        /// <summary>Allow a derived class to add more data</summary>
        /// <param name="messageEncoding"></param>
        /// <returns></returns>
        protected override ByteArrayBuilder SerializeToBuilder(Encoding messageEncoding)
        {
            // Sector and block are each appended as two hex digits. For example, sector 33, block
            // 10 gives "210A".
            return base.SerializeToBuilder(messageEncoding)
                .Append(SectorIndex.ToString("X2"))
                .Append(BlockIndex.ToString("X2"));
        }
    }
}
