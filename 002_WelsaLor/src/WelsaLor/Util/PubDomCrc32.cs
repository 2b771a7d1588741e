namespace WelsaLor.Util
{
    /// <summary>
    /// CRC-32 (IEEE 802.3, the zip/gzip checksum). UpdateCrc32 continues a running value, so a
    /// stream may be fed in pieces starting from 0.
    /// </summary>
    public static class PubDomCrc32
    {
        private static readonly uint[] Table = CreateTable();

        private static uint[] CreateTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        public static int UpdateCrc32(int crc, byte[] buffer, int offset, int count)
        {
            uint c = ~(uint)crc;
            for (int i = offset; i < offset + count; i++)
                c = Table[(c ^ buffer[i]) & 0xFF] ^ (c >> 8);
            return (int)~c;
        }
    }
}
