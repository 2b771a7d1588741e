/*
 * Plain data for one file write, holding the file's bytes rather than a location.
 */
namespace Atlas.PalEngine
{
    public class PalDeviceWriteCommand
    {
        public string NewVersion;
        public bool IsFirmware;
        public string Filename;
        public byte[] FileData;
        public bool Unpack;
    }
}
