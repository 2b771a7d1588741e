namespace RbaLib
{
    /// <summary>
    /// Receives the EMV kernel's answers to the host's synchronous commands.
    /// </summary>
    internal delegate void CpxEmvSyncResponseCallback(CpxEmvCommManager sender, CpxEmvSyncMessage message);
}
