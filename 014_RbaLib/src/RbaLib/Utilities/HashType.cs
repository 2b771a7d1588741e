namespace RbaLib.Utilities
{
    /// <summary>
    /// The checksum <see cref="Hash.GetHash(byte[], HashType)"/> computes over a file.
    /// </summary>
    internal enum HashType
    {
        Md5,
        Crc32,
    }
}
