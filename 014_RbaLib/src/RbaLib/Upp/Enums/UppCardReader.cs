/*
 * Card reader flags, one bit each and combinable; None is zero.
 */
using System;

namespace RbaLib.Upp.Enums
{
    [Flags]
    internal enum UppCardReader
    {
        None = 0,
        Magstripe = 1,
        Contactless = 2,
        EmvContact = 4,
        ManualEntry = 8,
    }
}
