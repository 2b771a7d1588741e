namespace WelsaLor.Utilities
{
    /// <summary>
    /// The ASCII control characters 0 to 31 by their standard names.
    /// </summary>
    public enum AsciiChar : byte
    {
        NUL, SOH, STX, ETX, EOT, ENQ, ACK, BEL, BS, HT, LF, VT, FF, CR, SO, SI,
        DLE, DC1, DC2, DC3, DC4, NAK, SYN, ETB, CAN, EM, SUB, ESC, FS, GS, RS, US,
    }
}
