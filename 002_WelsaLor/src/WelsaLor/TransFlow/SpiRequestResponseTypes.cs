/*
 * Declares the XML-serialized request and response messages for the payment, card-read, referral,
 * signature, abort, end and wait-event steps of a transaction flow. Each request names its
 * RequestType and can create an empty response object of its paired type. Element names come from
 * XmlType, XmlRoot and XmlElement attributes. DefaultValue attributes and ShouldSerialize methods
 * keep default or unset values out of the output. The flow manager reads the begin-payment fields
 * to build its payment processor, and the RBA engine reads the EMV strings to configure the device
 * driver.
 */
using WelsaLor.PoiDrivers;
using System.ComponentModel;
using System.Xml.Serialization;
using WelsaLor.ReceiptData;

namespace WelsaLor.TransFlow
{
    /// <summary>
    /// Bundles the amount, mode, server template and receipt and signature formatting options used
    /// to start a payment.
    /// </summary>
    [XmlType("beginPaymentRequest"), XmlRoot("beginPaymentRequest")]
    public class BeginPaymentRequest : TransactionSessionRequestBase, IRequestBase<BeginPaymentResponse>, IReceiptFormatParams
    {
        /// <summary>
        /// Option letter that IsOptionSet looks for in options.
        /// </summary>
        public const char Option_NoImplicitTrans = 'I';

        /// <summary>
        /// A view over ForcedEntryMode: it reads true only for exactly "keyed", and setting false
        /// writes an empty string rather than null. With DefaultValue(false), XmlSerializer omits
        /// the element when it is false.
        /// </summary>
        [XmlElement("forceManual"), DefaultValue(false)]
        public bool ForceManual { get => ForcedEntryMode == "keyed"; set => ForcedEntryMode = value ? "keyed" : string.Empty; }

        [XmlElement("forcedEntryMode")]
        public string ForcedEntryMode { get; set; }

        [XmlElement("receiptFormat"), DefaultValue(ReceiptDataFormat.unspecified)]
        public ReceiptDataFormat ReceiptFormat { get; set; }

        [XmlElement("receiptEol")]
        public string ReceiptEol { get; set; }

        /// <summary>
        /// ReceiptWidth and ReceiptMargin are nullable; XmlSerializer calls the matching
        /// ShouldSerialize method and leaves the element out while no value is set.
        /// </summary>
        [XmlElement("receiptWidth")]
        public int? ReceiptWidth { get; set; }
        public bool ShouldSerializeReceiptWidth() { return ReceiptWidth.HasValue; }

        [XmlElement("receiptMargin")]
        public int? ReceiptMargin { get; set; }
        public bool ShouldSerializeReceiptMargin() { return ReceiptMargin.HasValue; }

        [XmlElement("signatureFormat"), DefaultValue(SignatureFormatType.unspecified)]
        public SignatureFormatType SignatureFormat { get; set; }

        /// <summary>
        /// Only Yes turns on SafEnabled in the processor the flow manager builds.
        /// </summary>
        [XmlElement("safMode"), DefaultValue(StoreAndForwardMode.No)]
        public StoreAndForwardMode SafMode { get; set; }

        [XmlElement("suppressSignature"), DefaultValue(false)]
        public bool SuppressSignature { get; set; }

        [XmlElement("tenderAmount")]
        public decimal TenderAmount { get; set; }

        /// <summary>
        /// Its POSRequest must be present; without it, OnBeginPaymentCalled returns error 3153.
        /// </summary>
        [XmlElement("template")]
        public ServerRequestTemplate Template { get; set; }

        [XmlElement("transMode")]
        public TransMode TransMode { get; set; }

        /// <summary>
        /// Free-form string of option letters, tested one character at a time by IsOptionSet.
        /// </summary>
        [XmlElement("options")]
        public string options { get; set; }

        /// <summary>
        /// EMVChipConfig and EMVTapConfig reach the RBA driver as EmvContactConfig and
        /// EmvContactlessConfig when not null.
        /// </summary>
        [XmlElement("emvChipConfig")]
        public string EMVChipConfig { get; set; }

        [XmlElement("emvTapConfig")]
        public string EMVTapConfig { get; set; }

        [XmlElement("enableDCC"), DefaultValue(false)]
        public bool EnableDCC { get; set; }

        [XmlElement("cardType")]
        public string CardType { get; set; }

        [XmlElement("alternateServerUrlKey")]
        public string AlternateServerUrlKey { get; set; }

        #region IRequestBase explicit implementation

        /// <summary>
        /// Returns a blank response of the paired type; nothing from the request is copied.
        /// </summary>
        public BeginPaymentResponse CreateErrorResponseObject()
        {
            return new BeginPaymentResponse();
        }

        public override RequestType RequestType => RequestType.BeginPayment;

        #endregion

        /// <summary>
        /// True when the character occurs anywhere in options; null or empty options mean no option
        /// is set. Example: options "AI" makes IsOptionSet('I') true and IsOptionSet('X') false.
        /// </summary>
        public bool IsOptionSet(char ch)
        {
            string t = options;
            if (string.IsNullOrEmpty(t))
            {
                return false;
            }
            return t.IndexOf(ch) >= 0;
        }
    }

    [XmlType("beginPaymentResponse"), XmlRoot("beginPaymentResponse")]
    public class BeginPaymentResponse : TransactionSessionResponseBase
    {
    }

    [XmlType("beginReadRequest"), XmlRoot("beginReadRequest")]
    public class BeginReadRequest : TransactionSessionRequestBase, IRequestBase<BeginReadResponse>
    {
        /// <summary>
        /// Marked obsolete but still serialized as forceManual, and mapped onto ForcedEntryMode the
        /// same way as in BeginPaymentRequest.
        /// </summary>
        [XmlElement("forceManual")]
        [System.Obsolete("Replaced by ForcedEntryMode")]
        public bool ForceManual { get => ForcedEntryMode == "keyed"; set => ForcedEntryMode = value ? "keyed" : string.Empty; }

        /// <summary>
        /// This tells us which method to attempt to read the card, if the value is keyed then the device will display a prompt requesting manual entry. No value specifies no forced entry mode and therefore the device will decide the type of entry.
        /// </summary>
        [XmlElement("forcedEntryMode")]
        public string ForcedEntryMode { get; set; }

        [XmlElement("transType")]
        public TransType TransType { get; set; }

        #region IRequestBase explicit implementation

        public BeginReadResponse CreateErrorResponseObject()
        {
            return new BeginReadResponse();
        }

        public override RequestType RequestType => RequestType.BeginRead;

        #endregion

        /// <summary>
        /// Copied into the RBA engine's read options the same way as on BeginPaymentRequest.
        /// </summary>
        [XmlElement("emvChipConfig")]
        public string EMVChipConfig { get; set; }

        [XmlElement("emvTapConfig")]
        public string EMVTapConfig { get; set; }
    }

    [XmlType("beginReadResponse"), XmlRoot("beginReadResponse")]
    public class BeginReadResponse : TransactionSessionResponseBase
    {
    }

    [XmlType("completeReferralRequest"), XmlRoot("completeReferralRequest")]
    public class CompleteReferralRequest : TransactionSessionRequestBase, IRequestBase<CompleteReferralResponse>
    {
        #region IRequestBase explicit implementation

        public CompleteReferralResponse CreateErrorResponseObject()
        {
            return new CompleteReferralResponse();
        }

        public override RequestType RequestType => RequestType.CompleteReferral;

        #endregion

        [XmlElement("approvalCode")]  // Only for verbal approval response
        [Description("The approval code, for verbal approval responses")]
        public string ApprovalCode { get; set; }

        [XmlElement("result")]
        [Description("The result of the referral operation")]
        public PaymentReferralStatus Result { get; set; }

        /// <summary>
        /// Nullable, so ShouldSerializeApprovedAmount can leave the element out when no amount was
        /// given.
        /// </summary>
        [XmlElement("approvedAmount")] // For verbal & offline approval response
        [Description("The approved amount, for verbal and offline approval responses")]
        public decimal? ApprovedAmount { get; set; }
        public bool ShouldSerializeApprovedAmount() { return ApprovedAmount.HasValue; }
    }

    [XmlType("completeReferralResponse"), XmlRoot("completeReferralResponse")]
    public class CompleteReferralResponse : TransactionSessionResponseBase
    {
    }

    [XmlType("completeSignatureRequest"), XmlRoot("completeSignatureRequest")]
    public class CompleteSignatureRequest : TransactionSessionRequestBase, IRequestBase<CompleteSignatureResponse>
    {
        #region IRequestBase explicit implementation

        public CompleteSignatureResponse CreateErrorResponseObject()
        {
            return new CompleteSignatureResponse();
        }

        public override RequestType RequestType => RequestType.CompleteSignature;

        #endregion

        [XmlElement("result")]
        public SignatureResult Result { get; set; }
    }

    [XmlType("completeSignatureResponse"), XmlRoot("completeSignatureResponse")]
    public class CompleteSignatureResponse : TransactionSessionResponseBase
    {
    }

    [XmlType("abortFlowRequest"), XmlRoot("abortFlowRequest")]
    public class AbortFlowRequest : TransactionSessionRequestBase, IRequestBase<AbortFlowResponse>
    {
        #region IRequestBase explicit implementation

        public AbortFlowResponse CreateErrorResponseObject()
        {
            return new AbortFlowResponse();
        }

        public override RequestType RequestType => RequestType.AbortFlow;

        #endregion
    }

    [XmlType("abortFlowResponse"), XmlRoot("abortFlowResponse")]
    public class AbortFlowResponse : TransactionSessionResponseBase
    {
    }

    [XmlType("endPaymentResponse"), XmlRoot("endPaymentRequest")]
    public class EndPaymentRequest : TransactionSessionRequestBase, IRequestBase<EndPaymentResponse>
    {
        #region IRequestBase explicit implementation

        public EndPaymentResponse CreateErrorResponseObject()
        {
            return new EndPaymentResponse();
        }

        public override RequestType RequestType => RequestType.EndFlow;

        #endregion
    }

    [XmlType("endPaymentResponse"), XmlRoot("endPaymentResponse")]
    public class EndPaymentResponse : TransactionSessionResponseBase
    {
    }

    /// <summary>
    /// Holds the POS request that GetPaymentProcessor turns into a payment processor; with no
    /// XmlElement attribute, the property name itself is used as the element name.
    /// </summary>
    public class ServerRequestTemplate
    {
        public POSRequest POSRequest { get; set; }
    }

    [XmlType("waitEventRequest"), XmlRoot("waitEventRequest")]
    public class WaitEventRequest : TransactionSessionRequestBase, IRequestBase<WaitEventResponse>
    {
        #region IRequestBase explicit implementation

        public WaitEventResponse CreateErrorResponseObject()
        {
            return new WaitEventResponse();
        }

        public override RequestType RequestType => RequestType.WaitEvent;

        #endregion

        [XmlElement("sequenceNumber")]
        public int SequenceNumber { get; set; }

        /// <summary>
        /// A value of 0 matches DefaultValue and is left out of serialized output.
        /// </summary>
        [XmlElement("timeout"), DefaultValue(0)]
        public int TimeoutMs { get; set; }
    }
}
