using System;

namespace MsrLib.Enums
{
    /// <summary>
    /// Whether the terminal asked for a cardholder verification on this payment.
    /// </summary>
    [Serializable]
    public enum CvmRequiredSetting : int
    {
        Unspecified = 0,
        Required = 1,
        NoCvm = 2,
    }
}
