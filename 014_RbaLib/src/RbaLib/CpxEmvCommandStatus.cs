namespace RbaLib
{
    /// <summary>
    /// Outcome of an EMV kernel command: the kernel's status byte (0 = OK), or NotAcknowledged and
    /// Timeout when the command was not taken or not answered.
    /// </summary>
    internal enum CpxEmvCommandStatus : byte
    {
        OK = 0,
        NotAcknowledged = 0xFE,
        Timeout = 0xFF,
    }
}
