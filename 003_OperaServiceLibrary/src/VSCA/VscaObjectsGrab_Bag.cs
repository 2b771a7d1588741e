/*
 * Shared contracts and enumerations for messages: a base interface that renders a message as XML
 * text or bytes, a response interface carrying result text and code, and enums for commands,
 * function groups, offer, payment and tender kinds, plus an internal state set. Several enums
 * carry XmlEnum attributes, so XmlSerializer writes and reads their wire names rather than the C#
 * member names.
 */
using Newtonsoft.Json;
using System;
using System.Xml.Serialization;

namespace OperaServiceLibrary.VSCA
{
    #region public interfaces
    public interface IBaseMessage
    {
        /// <summary>
        /// Both members take prettyFormat, so a caller picks indented or compact output each time.
        /// </summary>
        string ToXML(bool prettyFormat);
        byte[] ToBytes(bool prettyFormat);
    }

    public interface IResponseBaseMessage
    {
        string ResponseText { get; set; }
        string Result { get; set; }
        int ResultCode { get; set; }
        string TerminationStatus { get; set; }
    }
    #endregion public interfaces

    #region public enumerations
    /// <summary>
    /// Only UNKNOWN is numbered; the rest follow from it, START = 1 through TEST_MAC = 16, so
    /// inserting a member shifts every later value.
    /// </summary>
    [Serializable]
    public enum CommandType
    {
        UNKNOWN = 0,
        START,
        FINISH,
        ADD,
        OVERRIDE,
        REMOVE,
        REMOVEALL,
        SHOW,
        AUTH,
        CAPTURE,
        CREDIT,
        VOID,
        SETTLE,
        GET_CARD_DATA,
        REGISTER,
        UNREGISTER,
        TEST_MAC

    }

    /// <summary>
    /// Implicit numbering gives SESSION = 1 through SECURITY = 6, with UNKNOWN = 0 as the default.
    /// </summary>
    public enum FunctionType
    {
        UNKNOWN = 0,
        SESSION,
        LINE_ITEM,
        PAYMENT,
        BATCH,
        DEVICE,
        SECURITY
    }

    [Serializable]
    public enum OfferType
    {
        /// <summary>
        /// XmlSerializer emits "MERCHANT_COUPON" for Merchant, and on reading accepts only that
        /// exact text.
        /// </summary>
        [XmlEnum(Name = "MERCHANT_COUPON")]
        Merchant = 0,
        [XmlEnum(Name = "LOYALTY_CARD")]
        Loyalty = 1,
        [XmlEnum(Name = "MANUFACTURER_COUPON")]
        Manufacturer = 2,
        [XmlEnum(Name = "OTHER_COUPON")]
        Other = 3
    }

    public enum PaymentSubtype
    {
        [XmlEnum(Name = "INTERNAL")]
        Internal = 0,
        [XmlEnum(Name = "EXTERNAL")]
        External = 1,
        [XmlEnum(Name = "GIFTMALL")]
        GiftMall = 2,
        [XmlEnum(Name = "INCOMM")]
        InComm = 3,
        [XmlEnum(Name = "BLACKHAWK")]
        BlackHawk = 4
    }

    [Serializable]
    public enum PaymentType
    {
        [XmlEnum(Name = "CREDIT")]
        Credit = 0,
        [XmlEnum(Name = "DEBIT")]
        Debit = 1,
        [XmlEnum(Name = "GIFT")]
        Gift = 2,
        [XmlEnum(Name = "MERCH_CREDIT")]
        MerchantCredit = 3,
        [XmlEnum(Name = "CHECK_SALE")]
        CheckSale = 4,
        [XmlEnum(Name = "CHECK_VERIFY")]
        CheckVerify = 5,
        [XmlEnum(Name = "PRIV_LBL")]
        PrivateLabel = 6,
        [XmlEnum(Name = "EBT")]
        EBT = 7,
        [XmlEnum(Name = "PAYPAL")]
        PayPal = 8,
        [XmlEnum(Name = "FSA")]
        FSA = 9
    }

    public enum TenderAction
    {
        /// <summary>
        /// The XML name contains a space, so input must read "CARD DATA" exactly to map to
        /// CardData.
        /// </summary>
        [XmlEnum(Name = "CARD DATA")]
        CardData = 0,
        [XmlEnum(Name = "NOTIFICATION")]
        Notification = 1
    }
    #endregion public enumerations

    /// <summary>
    /// Declared without an access modifier, so it is internal to this assembly; Idle is 0 and
    /// therefore the default state.
    /// </summary>
    enum States
    {
        Idle = 0,
        Started,
        LineDisplay,
        CardRead,
        Payment,
        PaymentResults,
        PaymentApproved,
        PaymentDeclineError,
        Void,
        Gift
    }
}
