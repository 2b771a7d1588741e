using System;

namespace MsrLib
{
    /// <summary>
    /// The form of the payment instrument that was presented.
    /// </summary>
    [Serializable]
    public enum FormFactor : int
    {
        Unknown = 0,
        Card = 1,
        Magstripe = 2,
        Chip = 3,
        Contactless = 4,

        // Other names the callers use: a card that was inserted, or a chip card read by its
        // stripe, is a chip card.
        INSERTED = Chip,
        SWIPED_CHIP = Chip,
    }
}
