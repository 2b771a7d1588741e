/*
 * Holds one manifest file's name, modification time, size and CRC. When addHostRoot is set,
 * relative names go under /HOST/, and the CRC is left-padded with zeros to eight characters and
 * upper-cased.
 */
using System;

namespace RbaLib.Upp.Utilities
{
    internal class UppManifestEntry
    {
        public UppManifestEntry(string fileName, DateTime modified, long size, string crc, bool addHostRoot)
        {
            // Reading index 0 means an empty fileName throws here.
            if (addHostRoot && fileName[0] != '/')
            {
                fileName = "/HOST/" + fileName;
            }
            FileName = fileName;
            Modified = modified;
            // For example, "1a2b" becomes "00001A2B".
            Crc = crc.PadLeft(8, '0').ToUpperInvariant();
            Size = size;
        }

        public UppManifestEntry(string fileName, string modified, string size, string crc, bool addHostRoot)
        {
            if (addHostRoot && fileName[0] != '/')
            {
                fileName = "/HOST/" + fileName;
            }
            FileName = fileName;
            Crc = crc.PadLeft(8, '0').ToUpperInvariant();
            // Text that cannot be parsed leaves Modified as DateTime.MinValue and Size as 0.
            DateTime.TryParse(modified, out Modified);
            Int64.TryParse(size, out Size);
        }

        public readonly string FileName;
        public readonly DateTime Modified;
        public readonly string Crc;
        public readonly long Size;
    }
}
