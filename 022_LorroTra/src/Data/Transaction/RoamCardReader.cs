/*
 * Bit flags for card reader types, combined bitwise; Contact | Contactless is 0x06.
 */
using System;

namespace LorroTra.Data.Transaction
{
    [Flags]
    public enum RoamCardReader
    {
        None = 0x00,
        Swipe = 0x01,
        Contact = 0x02,
        Contactless  = 0x04       
    };

    
}
