using System.Xml.Serialization;

namespace OperaServiceLibrary.OpiAdapter
{
    /// <summary>
    /// OPI RespCode: the outcome of a transaction, written as its two-digit code (the ISO 8583 code where one exists).
    /// </summary>
    public enum ResponseCode
    {
        /// <summary>Not set: the element is left out of the XML.</summary>
        NONE,
        [XmlEnum("00")]
        TransactionApproved,
        [XmlEnum("01")]
        ReferToIssuer,
        [XmlEnum("02")]
        ReferToIssuerSpecial,
        [XmlEnum("10")]
        ApprovedForPartialAmount,
        [XmlEnum("12")]
        InvalidTransaction,
        [XmlEnum("14")]
        InvalidCardNumber,
        [XmlEnum("30")]
        FormatError,
        [XmlEnum("41")]
        LostCard,
        [XmlEnum("43")]
        StolenCard,
        [XmlEnum("51")]
        InsufficientFunds,
        [XmlEnum("54")]
        ExpiredCard,
        [XmlEnum("55")]
        IncorrectPIN,
        [XmlEnum("57")]
        FunctionNotSupported,
        [XmlEnum("61")]
        ExceedsWithdrawalLimit,
        [XmlEnum("82")]
        CVVValidationError,
        [XmlEnum("91")]
        HostOrSwitchUnavailable,
        [XmlEnum("94")]
        DuplicateTransaction,
        [XmlEnum("96")]
        SystemError,
        [XmlEnum("AP")]
        AlreadyPaid,
        [XmlEnum("DN")]
        DeviceNotRegistered,
        [XmlEnum("ER")]
        Error,
        [XmlEnum("RC")]
        ReadCardError,
        [XmlEnum("RP")]
        RequestInProgress,
        [XmlEnum("UC")]
        UserCancel,
    }
}
