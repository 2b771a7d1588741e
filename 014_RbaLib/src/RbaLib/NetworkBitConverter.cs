namespace RbaLib
{
    /// <summary>
    /// Integers in network byte order (big-endian), as the CPX EMV kernel takes amounts.
    /// </summary>
    internal static class NetworkBitConverter
    {
        public static byte[] GetBytes(int value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }
}
