using System;

namespace MsrLib
{
    /// <summary>
    /// How the card data was entered.
    /// </summary>
    [Serializable]
    public enum CardEntryMode : int
    {
        Unspecified = 0,
        Swipe = 1,
        SmartCard = 2,
        Contactless = 3,
        Keyed = 4,
    }
}
