using System.Xml.Serialization;

namespace OperaServiceLibrary.OpiAdapter
{
    /// <summary>
    /// OPI IssuerId: the card scheme or wallet, written as its two-digit code (also the inner text of the issuer map XML).
    /// </summary>
    public enum IssuerId
    {
        /// <summary>Not set: the element is left out of the XML.</summary>
        NONE,
        [XmlEnum("01")]
        VISA,
        [XmlEnum("02")]
        MasterCard,
        [XmlEnum("03")]
        AmericanExpress,
        [XmlEnum("04")]
        DinersClub,
        [XmlEnum("05")]
        JCB,
        [XmlEnum("06")]
        Discover,
        [XmlEnum("07")]
        CUP,
        [XmlEnum("08")]
        VISADebit,
        [XmlEnum("09")]
        MasterCardDebit,
        [XmlEnum("10")]
        CUPDebit,
        [XmlEnum("11")]
        AliPay,
        [XmlEnum("12")]
        WeChatPay,
        [XmlEnum("13")]
        PayPal,
        [XmlEnum("99")]
        Unknown,
    }
}
