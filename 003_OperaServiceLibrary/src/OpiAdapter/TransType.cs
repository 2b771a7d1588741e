using System.Xml.Serialization;

namespace OperaServiceLibrary.OpiAdapter
{
    /// <summary>
    /// OPI TransType: the kind of transaction in a TransactionRequest/TokenRequest, written as its two-digit code.
    /// Void 08 and Refund 03 are the codes OpiMessage names; the others were chosen.
    /// </summary>
    public enum TransType
    {
        /// <summary>Not set: the element is left out of the XML.</summary>
        NONE,
        [XmlEnum("01")]
        Purchase,
        [XmlEnum("02")]
        SaleAdjustment,
        [XmlEnum("03")]
        Refund,
        [XmlEnum("04")]
        PreAuthorization,
        [XmlEnum("05")]
        TopupAuthorization,
        [XmlEnum("06")]
        SaleCompletion,
        [XmlEnum("07")]
        ReleaseAuthorization,
        [XmlEnum("08")]
        Void,
        [XmlEnum("09")]
        ManualAuthorization,
        [XmlEnum("10")]
        Reversal,
        [XmlEnum("11")]
        SaleAndCash,
        [XmlEnum("12")]
        VoidOfRefund,
        [XmlEnum("13")]
        BalanceInq,
        [XmlEnum("14")]
        TransInq,
        [XmlEnum("15")]
        Settlement,
        [XmlEnum("16")]
        GetToken,
        [XmlEnum("17")]
        GetTokenBulk,
        [XmlEnum("18")]
        GetPAN,
    }
}
