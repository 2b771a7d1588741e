namespace RbaLib
{
    /// <summary>
    /// Direction of an asynchronous EMV message (second byte of an F1 'A' message): a request of the
    /// kernel to the host, or a command or reply of the host to the kernel.
    /// </summary>
    internal enum CpxEmvAsyncFunction : byte
    {
        Request = 1,
        Command = 2,
    }
}
