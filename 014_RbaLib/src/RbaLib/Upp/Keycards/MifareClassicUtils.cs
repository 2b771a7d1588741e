using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RbaLib.Upp.Messages;
using static RbaLib.Upp.Messages.ContactlessModeRequest;
using RbaLib.Upp.Messages.MerchantWriteRequestCommands;

namespace RbaLib.Upp.Keycards
{
    /// <summary>MIFARE Classic utilities</summary>
    internal static class MifareClassicUtils
    {
        /// <summary>Builds the commands to authenticate the sectors for specified number of blocks to read</summary>
        /// <param name="cardType">MIFARE Classic 1K or 4K</param>
        /// <param name="startSectorIndex">Index of sector to begin reading at</param>
        /// <param name="startBlockIndex">Index of the block to begin reading in the sector; may not be block index 3 (the sector trailer)</param>
        /// <param name="bytesToRead">Number of bytes to read</param>
        /// <param name="keyId">The key ID to use for authenticating all sectors</param>
        /// <param name="key">The key to use for authenticating all sectors; cannot be null or empty and must be 12 hexadecimal characters</param>
        /// <param name="includeTapComplete">If true, includes a command for the tap complete command at the end of the sequence</param>
        /// <returns></returns>
        public static ReadOnlyCollection<IMerchantCommandRequest> BuildMifareClassicReadDataRequestCommands(MifareCardType cardType, uint startSectorIndex, uint startBlockIndex, uint bytesToRead, MifareClassicKeyId keyId, string key, bool includeTapComplete)
        {
            // Plans an authenticate-then-read sequence that covers bytesToRead. Sector trailers
            // are never read, and each sector is authenticated once before its blocks.
            switch (cardType)
            {
                case MifareCardType.Classic1k:
                case MifareCardType.Classic4k:
                    if (startBlockIndex > 3) { throw new ArgumentOutOfRangeException(string.Format("Maximum block index is: {0}: Requested: {1}", 3, startBlockIndex), "startBlockIndex"); }
                    // A read may not start at sector 0 block 0 or at a block 3, and the start
                    // position must be valid before any capacity check.
                    if (startSectorIndex == 0 && startBlockIndex == 0) { throw new ArgumentOutOfRangeException("Read may not begin with sector 0 block 0", "startSectorIndex"); }
                    if (startBlockIndex == 3) { throw new ArgumentOutOfRangeException("Read may not begin with block 3"); }
                    if (cardType == MifareCardType.Classic1k)
                    {
                        if (startSectorIndex > 15) { throw new ArgumentOutOfRangeException(string.Format("Maximum sector index exceeded: {0}: MIFARE Classic 1K maximum index is: {1}", startSectorIndex, 15), "startSectorIndex"); }
                        // This rejects a request larger than the user space left from the start
                        // position to the last sector.
                        var remainingUserBytes = CalculateRemainingUserBytes(startSectorIndex, startBlockIndex, 15);
                        if (bytesToRead > remainingUserBytes) { throw new ArgumentOutOfRangeException(string.Format("Requested read of {0} bytes exceeds the remaining user space on the card: {1}", bytesToRead, remainingUserBytes), "bytesToRead"); }
                    }
                    else if (cardType == MifareCardType.Classic4k)
                    {
                        if (startSectorIndex > 39) { throw new ArgumentOutOfRangeException(string.Format("Maximum sector index exceeded: {0} bytes: MIFARE Classic 4K maximum index is: {1}", startSectorIndex, 39), "startSectorIndex"); }
                        var remainingUserBytes = CalculateRemainingUserBytes(startSectorIndex, startBlockIndex, 39);
                        if (bytesToRead > remainingUserBytes) { throw new ArgumentOutOfRangeException(string.Format("Requested read of {0} bytes exceeds the remaining user space on the card: {1}", bytesToRead, remainingUserBytes), "bytesToRead"); }
                    }
                    if (string.IsNullOrEmpty(key)) { throw new ArgumentNullException("key"); }
                    if (key.Length != 12) { throw new ArgumentOutOfRangeException(string.Format("Key must be {0} characters: [{1}]", 12, key), "key"); }
                    uint sectorIndex = startSectorIndex;
                    uint blockIndex = startBlockIndex;
                    // The byte count is rounded up to whole 16-byte blocks. For example, 20 bytes
                    // need 2 blocks.
                    uint blocksToRead = bytesToRead / 16;
                    if (bytesToRead % 16 != 0) { blocksToRead++; }
                    if (blocksToRead == 0) { throw new ArgumentOutOfRangeException("Requested read must be at least 1 byte", "bytesToRead"); }
                    var commands = new List<IMerchantCommandRequest>();
                    while (true)
                    {
                        // Each sector needs its own authentication before its blocks can be read.
                        // Sector 1 block 1 with 40 bytes gives: auth 1, read 1/1, read 1/2, auth
                        // 2, read 2/0.
                        commands.Add(new AuthenticateSectorCommandRequest(keyId, sectorIndex, key));
                        while (true)
                        {
                            commands.Add(new ReadMifareClassicCommandRequest(cardType, sectorIndex, blockIndex));
                            blocksToRead--;
                            blockIndex++;
                            // This may seem a bit contra-intuitive, but since the thing I am unfamiliar with is how 4K blocks 32-39 have 16 units of 16 bytes instead of the standard 3 units, the following relies on the GetMaxBlockIndexForSector() to return the correct responses.
                            if (blocksToRead == 0 || blockIndex >= GetMaxBlockIndexForSector(sectorIndex)) { break; }
                        }
                        // The outer loop moves to the next sector only when blocks remain. The
                        // inner break at the sector's last index skips the trailer block.
                        if (blocksToRead == 0) { break; }
                        sectorIndex++;
                        blockIndex = 0;
                    }
                    if (includeTapComplete) { commands.Add(new TapCompleteCommandRequest()); }
                    return commands.AsReadOnly();
                default: throw new ArgumentException("Only MIFARE Classic 1K and 4K cards are supported by this method", "cardType");
            }
        }

        /// <summary>Returns the maximum block index for the sector index specified</summary>
        /// <param name="sectorIndex">The index of the sector</param>
        /// <returns>This will always return 3 for MIFARE Classic 1K cards and any sector index below 32 of 4K cards, otherwise 15</returns>
        public static uint GetMaxBlockIndexForSector(uint sectorIndex)
        {
            // Sectors 0-31 hold 4 blocks (last index 3) and sectors 32-39 hold 16 blocks (last
            // index 15). The last index is the trailer, which the read planner never reads.
            return sectorIndex < 32 ? (uint)3 : 15;
        }


        /// <summary>Calculates the remaining bytes that are available on the card at and after the sector and block number provided</summary>
        /// <returns>Total number of remaining bytes to be read/written on the card at the sector index and block index provided</returns>
        public static uint CalculateRemainingUserBytes(MifareCardType cardType, uint startSectorIndex, uint startBlockIndex)
        {
            // Only Classic 1K (last sector 15) and 4K (last sector 39) have a known layout.
            switch (cardType)
            {
                case MifareCardType.Classic1k: return CalculateRemainingUserBytes(startSectorIndex, startBlockIndex, 15);
                case MifareCardType.Classic4k: return CalculateRemainingUserBytes(startSectorIndex, startBlockIndex, 39);
                default: throw new InvalidOperationException(string.Format("Writing to {0} cards is unsupported", cardType));
            }
        }

        /// <summary>Calculates the remaining bytes that are available on the card at and after the sector and block number provided</summary>
        /// <returns>Total number of remaining bytes to be read/written on the card at the sector index and block index provided</returns>
        public static uint CalculateRemainingUserBytes(uint startSectorIndex, uint startBlockIndex, uint maxSectorIndex)
        {
            // Only data blocks are counted: 3 per small sector and 15 per large one, each 16
            // bytes. For example, a 1K card from sector 1 block 0 gives ((14*3)+3)*16 = 720.
            if (maxSectorIndex <= 31) { return ((((maxSectorIndex - startSectorIndex) * 3) + (3 - startBlockIndex)) * 16); } // Easy, straight comparison as all are 3 block sectors having the max sector index is a 1K card, or a 4k card with all sectors 3 block sectors being at or below sector 31 (the end of the 3 block sectors)
            else if (startSectorIndex < 32) // Tricky, card has sectors that are bigger than 3 blocks each
            {
                // The count covers the rest of the small sectors up to sector 31 plus all large
                // sectors. For example, a 4K card from sector 1 block 0 gives 93*16 + 8*15*16 =
                // 1488 + 1920 = 3408.
                var remainingBlocksInStartSectorIndex = ((31 - startSectorIndex) * 3 + (3 - startBlockIndex)) * 16;
                var totalBlocksInBigSectors = (maxSectorIndex - 31) * 15 * 16;
                var totalBytes = remainingBlocksInStartSectorIndex + totalBlocksInBigSectors;
                return totalBytes;
            }
            // Both the start and the end lie in the 15-data-block sectors.
            return (((maxSectorIndex - startSectorIndex) * 15) + (15 - startBlockIndex)) * 16; // Small sectors already consumed, easy calc to do
        }
    }
}
