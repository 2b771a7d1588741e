using System;

namespace RbaLib.Ram
{
    /// <summary>
    /// Represents additional information about a bin, namely whether the card is credit/debit
    /// and pin enabled/disabled.
    /// </summary>
    [Flags]
    internal enum BinIndexOptions
    {
        /// <summary>
        /// Zero means no flag is set. HasFlag(NotFound) is true for every value, so test for
        /// equality with 0 instead.
        /// </summary>
        NotFound = 0,
        /// <summary>
        /// The account-kind bits sit in the high range and the PIN bits in the low range, so both
        /// can be combined in one value.
        /// </summary>
        Credit = 32768, // 0x00008000
        Debit = 16384, // 0x00004000
        Checking = 8192, // 0x00002000
        Savings = 4096, // 0x00001000
        PinOnDebit = 16, // 0x00000010
        PinOnCredit = 8,
        PinBypassOnDebit = 4,
        PinBypassOnCredit = 2,
        ForceCreditOnKeyed = 1,
    }
}
