/*
 * A flag set in which PaymentAndMifareCards, 3, equals PaymentCards combined with MifareCards.
 */
using System;

namespace RbaLib.Upp.Enums
{
    [Flags]
    internal enum ContactlessSupportedPaymentType
    {
        None = 0,
        PaymentCards = 1,
        MifareCards = 2,
        PaymentAndMifareCards = 3,
    }
}
