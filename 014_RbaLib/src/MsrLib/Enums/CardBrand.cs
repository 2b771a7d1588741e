using System;

namespace MsrLib.Enums
{
    /// <summary>
    /// The card scheme of a card, from its AID or BIN range.
    /// </summary>
    [Serializable]
    public enum CardBrand : int
    {
        Unknown = 0,
        Visa = 1,
        MasterCard = 2,
        AmericanExpress = 3,
        Discover = 4,
        DinersClub = 5,
        JCB = 6,
        UnionPay = 7,
        Interac = 8,
        UsDebit = 9,
        MasterCardMaestro = 10,
        GiftCard = 11,

        // Other spellings the callers use.
        UNKNOWN = Unknown,
        Visacard = Visa,
        Mastercard = MasterCard,
        Amex = AmericanExpress,
        Americanexpress = AmericanExpress,
        Unionpay = UnionPay,
        Giftcard = GiftCard,
    }
}
