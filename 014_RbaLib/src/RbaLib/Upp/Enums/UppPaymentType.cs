namespace RbaLib.Upp.Enums
{
    /// <summary>
    /// UNKNOWN is -1. The real types run consecutively from 65 (DEBIT) to 72 (EMV).
    /// </summary>
    internal enum UppPaymentType
    {
        UNKNOWN = -1,
        DEBIT = 65, // 0x00000041
        CREDIT = 66, // 0x00000042
        EBT_CASH = 67, // 0x00000043
        EBT_FOOD_STAMP = 68, // 0x00000044
        STORE_CHARGE = 69, // 0x00000045
        LOYALTY = 70, // 0x00000046
        PAYPAL = 71, // 0x00000047
        EMV = 72, // 0x00000048
    }
}
