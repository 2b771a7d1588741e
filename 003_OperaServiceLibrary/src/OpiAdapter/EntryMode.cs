using System.Xml.Serialization;

namespace OperaServiceLibrary.OpiAdapter
{
    /// <summary>
    /// OPI EntryMode: how the card was read and the cardholder verified, written as its two-digit code.
    /// </summary>
    public enum EntryMode
    {
        /// <summary>Not set: the element is left out of the XML.</summary>
        NONE,
        [XmlEnum("01")]
        Manual,
        [XmlEnum("02")]
        Manual_NoCVM,
        [XmlEnum("03")]
        Manual_SignatureVerification,
        [XmlEnum("04")]
        SwipingWithPIN,
        [XmlEnum("05")]
        SwipingWithPIN_PINVerification,
        [XmlEnum("06")]
        SwipingWithoutPIN,
        [XmlEnum("07")]
        SwipingWithoutPIN_SignatureVerification,
        [XmlEnum("08")]
        Swiping_NoCVM,
        [XmlEnum("09")]
        EMVWithOnlinePIN,
        [XmlEnum("10")]
        EMV_PINVerification,
        [XmlEnum("11")]
        EMVWithoutPIN,
        [XmlEnum("12")]
        EMV_SignatureVerification,
        [XmlEnum("13")]
        ICC_NoCVM,
        [XmlEnum("14")]
        EMVFallback,
        [XmlEnum("15")]
        EMVFallback_SignatureVerification,
        [XmlEnum("16")]
        ProximityViaICC,
        [XmlEnum("17")]
        ProximityViaICC_PINVerification,
        [XmlEnum("18")]
        ProximityViaICC_SignatureVerification,
        [XmlEnum("19")]
        ProximityViaICC_NoCVM,
        [XmlEnum("20")]
        ProximityViaICC_CustomerDeviceVerified,
        [XmlEnum("21")]
        ProximityViaMagneticStripe,
        [XmlEnum("22")]
        ProximityViaMagneticStripe_SignatureVerification,
        [XmlEnum("23")]
        ProximityViaMagneticStripe_NoCVM,
        [XmlEnum("24")]
        EWalletPayment,
        [XmlEnum("98")]
        Others,
        [XmlEnum("99")]
        Unknown,
    }
}
