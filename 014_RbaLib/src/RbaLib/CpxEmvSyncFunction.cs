namespace RbaLib
{
    /// <summary>
    /// Synchronous EMV kernel command, and the answer to it (second byte of an F1 'S' message).
    /// </summary>
    internal enum CpxEmvSyncFunction : byte
    {
        OpenSession = 1,
        Init = 2,
    }
}
