using System;

namespace MsrLib
{
    /// <summary>
    /// How the card data was entered. The names are the entry-mode strings the host messages
    /// carry (ToString gives them): swiped, keyed, icc (contact chip), ricc (contactless chip).
    /// </summary>
    [Serializable]
    public enum CardEntryMode : int
    {
        Unspecified = 0,
        swiped,
        keyed,
        icc,
        ricc,
    }
}
