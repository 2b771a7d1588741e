using System;

namespace MsrLib
{
    /// <summary>
    /// The account the cardholder chose on the terminal.
    /// </summary>
    [Serializable]
    public enum AccountType : int
    {
        Unspecified = 0,
        Default = 1,
        Checking = 2,
        Savings = 3,
        Credit = 4,
        Debit = 5,
    }
}
