namespace RbaLib.Utilities
{
    /// <summary>
    /// Hash algorithms <see cref="Hash.GetHash"/> computes.
    /// </summary>
    internal enum HashType
    {
        Md5,
        Crc32,
    }
}
