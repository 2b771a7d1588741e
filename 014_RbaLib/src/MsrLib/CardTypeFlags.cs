using System;

namespace MsrLib
{
    /// <summary>
    /// Properties of a card type that change the payment flow.
    /// </summary>
    [Serializable]
    [Flags]
    public enum CardTypeFlags : int
    {
        None = 0,
        Interac = 0x01,
        PromptForTip = 0x02,
        PromptForCashback = 0x04,
        LuhnCheck = 0x08,
        VisaFallbackMagic = 0x10,
    }
}
