namespace RbaLib
{
    /// <summary>
    /// State reported with an asynchronous EMV message; EmvClosedSession tells that the kernel ended the session.
    /// </summary>
    internal enum CpxEmvAsyncMessageStatus : byte
    {
        Normal = 0,
        EmvClosedSession = 1,
    }
}
