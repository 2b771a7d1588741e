/*
 * Holds the fields of a response message sent back to the point of sale, for XML serialization
 * with XmlSerializer. Each mapped property carries a FieldName wire name. Paired ShouldSerialize
 * methods drop a member when it is null or unspecified. XmlIgnore members stay in memory only, and
 * XmlElement gives a few legacy members capitalized element names. Some members are derived rather
 * than stored: SerializedSignatureData wraps SignatureFormat and Signature, MaskedLastFour masks
 * MaskedCardNumber, and ResponseCardDataString round-trips ResponseCardData as text. Clone makes a
 * shallow copy.
 */
using System;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;
using WelsaLor.Meta;

namespace WelsaLor
{
    /// <summary>
    /// Everything beyond these members comes from POSMessageBase. XmlSerializer needs a public
    /// parameterless constructor, and the implicit one provides it, so adding a constructor with
    /// parameters would require keeping a parameterless one as well.
    /// </summary>
    [Serializable, MessageStructure("POS_RSP")]
	public class POSResponse : POSMessageBase
	{
        [FieldName("requestGuid")]
        public Guid? RequestGuid { get; set; }
        /// <summary>
        /// XmlSerializer looks for a ShouldSerialize method named after a property and omits that
        /// element when it returns false, so a null RequestGuid produces no element at all.
        /// EditorBrowsable(Never) only hides the method from IntelliSense.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeRequestGuid() => RequestGuid != null;

        [FieldName("transactionId")]
		public string TransactionId { get; set; }

        [FieldName("requestId")]
        public string RequestId { get; set; }
        [FieldName("accountType")]
		public string AccountType { get; set; }
        [FieldName("prevRequestId")]
		public string PrevRequestId { get; set; }

        /// <summary>
        /// Nullable, so a missing balance stays distinct from a zero balance;
        /// ShouldSerializeAccountBalance below leaves out the element when it is null.
        /// </summary>
        [FieldName("accountBalance")]
		public decimal? AccountBalance { get; set; }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeAccountBalance() => AccountBalance != null;

        /// <summary>
        /// A non-nullable decimal with no ShouldSerialize method, so it is always emitted; a
        /// response that approved nothing still carries 0.
        /// </summary>
        [FieldName("approvedAmount")]
		public decimal ApprovedAmount { get; set; }
        [FieldName("amountDelta")]
		public decimal? AmountDelta { get; set; }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeAmountDelta() => AmountDelta != null;

        [FieldName("approvalCode")]
		public string ApprovalCode { get; set; }
        /// <summary>
        /// Kept out of XML and hidden from property grids, with no FieldName, so it never leaves
        /// this object through serialization.
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public string ApprovalDate { get; set; }
        
        [FieldName("token")]
        public string Token { get; set; }

        [FieldName("maskedCardNumber")]
        public string MaskedCardNumber { get; set; }

        [FieldName("cardType")]
		public string CardType { get; set; }
        [FieldName("nameOnCard")]
		public string NameOnCard { get; set; }

        /// <summary>
        /// Property grids sort categories alphabetically by name, so the "ZZZ" prefix places these
        /// members after all other categories.
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("IssuerName")]
		public string IssuerName { get; set; }

        [FieldName("expiryDate")]
		public string ExpiryDate { get; set; }
        [FieldName("merchantReferenceCode")]
		public string MerchantReferenceCode { get; set; }
        [FieldName("emvTagData"), Browsable(false)]
		public string EmvTagData { get; set; }

        [FieldName("exchangeRate")]
        public string ExchangeRate { get; set; }

        [FieldName("foreignCurrencyAlpha")]
        public string ForeignCurrencyAlpha { get; set; }

        [FieldName("foreignCurrencyScale")]
        public string ForeignCurrencyScale { get; set; }

        [FieldName("foreignCurrency")]
        public string ForeignCurrency { get; set; }

        [FieldName("foreignAmount")]
        public string ForeignAmount { get; set; }

        [FieldName("margin")]
        public string Margin { get; set; }

        [FieldName("rateSource")]
        public string RateSource { get; set; }

        [FieldName("rateLifetime")]
        public string RateLifetime { get; set; }

        /// <summary>
        /// Neither of these carries a FieldName, and XmlIgnore keeps them out of XML, so they only
        /// travel in memory.
        /// </summary>
        [XmlIgnore]
        public string HostData { get; set; }
        [XmlIgnore]
        public string MarginType { get; set; }

	    /// <summary>
	    /// XmlIgnore keeps this out of XML; the signature is written only through SignatureFormat
	    /// and Signature below.
	    /// </summary>
	    [XmlIgnore]
	    public SerializedSignatureData SerializedSignatureData
	    {
	        // A fresh value is built from the two backing properties on every read. Changing the
	        // returned value does not reach this response unless it is assigned back through the
	        // setter.
	        get { return new SerializedSignatureData(SignatureFormat, Signature); }
	        set
	        {
	            // Assigning null throws a NullReferenceException here, before either property
	            // changes.
	            SignatureFormat = value.Format;
	            Signature = value.Data;
	        }
	    }

        [FieldName("signatureFormat")]
        public SignatureFormatType SignatureFormat { get; set; }
        /// <summary>
        /// unspecified is treated as absent, so the signatureFormat element is written only when a
        /// real format is set.
        /// </summary>
        public bool ShouldSerializeSignatureFormat() => SignatureFormat != SignatureFormatType.unspecified;

        [FieldName("signature")]
        public string Signature { get; set; }

        [FieldName("tokenExpiration")]
		public string TokenExpiration { get; set; }

        [FieldName("userData"), Browsable(false)]
		public string UserData { get; set; }

        [FieldName("avsCode")]
        public string AvsCode { get; set; }
        [FieldName("cvCode")]
        public string CvCode { get; set; }

        [FieldName("avsCodeRaw")]
        public string AvsCodeRaw { get; set; }
        [FieldName("cvCodeRaw")]
        public string CvCodeRaw { get; set; }
        /// <summary>
        /// A plain bool, so false is always written even when no currency conversion was offered.
        /// </summary>
        [FieldName("dccAccepted")]
        public bool DCCAccepted { get; set; }
        [FieldName("entryMode")]
        public string EntryMode { get; set; }
        [FieldName("allowPartial")]
        public string AllowPartial { get; set; }
        [FieldName("network")]
        public string Network { get; set; }

	    /// <summary>
	    /// The three donation members are each omitted on null, so a response without a donation
	    /// carries none of them.
	    /// </summary>
	    [FieldName("donationAmount")]
	    public decimal? DonationAmount { get; set; }
        public bool ShouldSerializeDonationAmount() => DonationAmount != null;
        [FieldName("donationProvider")]
	    public string DonationProvider { get; set; }
        public bool ShouldSerializeDonationProvider() => DonationProvider != null;
        [FieldName("donationCharityMerchantNumber")]
	    public string DonationCharityMerchantNumber { get; set; }
        public bool ShouldSerializeDonationCharityMerchantNumber() => DonationCharityMerchantNumber != null;

        [FieldName("networkProgramId")]
	    public string NetworkProgramId { get; set; }

        [FieldName("reconciliationId")]
        public string ReconciliationId { get; set; }

        #region FCC-defined fields, used by FOS
        /// <summary>
        /// This group is kept for fields filled by an outside system. Most of its members sit in
        /// the obsolete category, but ChipData, SigData and Language do not.
        /// </summary>
        [Category("ZZZ Obsolete Fields")]
        [FieldName("emvAID")]
        public string emvAID { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("emvTVR")]
        public string emvTVR { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("emvIAD")]
        public string emvIAD { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("emvTSI")]
        public string emvTSI { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("emvARC")]
        public string emvARC { get; set; }
        [FieldName("chipData")]
        public string ChipData { get; set; }
        [FieldName("sigData")]
        public string SigData { get; set; }

        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag50")]
        public string Tag50 { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag5F2A")]
        public string Tag5F2A { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag5F34")]
        public string Tag5F34 { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag82")]
        public string Tag82 { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag95")]
        public string Tag95 { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9A")]
        public string Tag9A { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9C")]
        public string Tag9C { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F02")]
        public string Tag9F02 { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F03")]
        public string Tag9F03 { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F07")]
        public string Tag9F07 { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F0D")]
        public string Tag9F0D { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F0E")]
        public string Tag9F0E { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F0F")]
        public string Tag9F0F { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F10")]
        public string Tag9F10 { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F12")]
        public string Tag9F12 { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F1A")]
        public string Tag9F1A { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F26")]
        public string Tag9F26 { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F27")]
        public string Tag9F27 { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F34")]
        public string Tag9F34 { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F36")]
        public string Tag9F36 { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tag9F37")]
        public string Tag9F37 { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tagDF03")]
        public string TagDF03 { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tagDF04")]
        public string TagDF04 { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("tagDF05")]
        public string TagDF05 { get; set; }

        /// <summary>
        /// Placed in its own "OPI Fields" category, so it does not fall in with the obsolete
        /// entries around it.
        /// </summary>
        [Category("OPI Fields")]
        [FieldName("language")]
        public string Language { get; set; }

        [Category("ZZZ Obsolete Fields")]
        [FieldName("dCCDisclaimer")]
        public string DCCDisclaimer { get; set; }
        [Category("ZZZ Obsolete Fields")]
        [FieldName("cVMMethod")]
        public string CVMMethod { get; set; }
        #endregion

        /// <summary>
        /// These wire names start with a capital letter, unlike the camelCase names used elsewhere
        /// in this class; they must match exactly what the other side sends.
        /// </summary>
        [FieldName("EncMode")]
        public string EncMode { get; set; }

        [FieldName("MsrType")]
        public string MsrType { get; set; }
        [FieldName("Track1")]
        public string Track1 { get; set; }
        [FieldName("Track1e")]
        public string Track1e { get; set; }
        [FieldName("Track1m")]
        public string Track1m { get; set; }
        [FieldName("Track1len")]
        public string Track1len { get; set; }
        [FieldName("Track2")]
        public string Track2 { get; set; }
        [FieldName("Track2e")]
        public string Track2e { get; set; }
        [FieldName("Track2m")]
        public string Track2m { get; set; }
        [FieldName("Track2len")]
        public string Track2len { get; set; }
        [FieldName("Tracke")]
        public string Tracke { get; set; }
        [FieldName("TrackKsn")]
        public string TrackKsn { get; set; }

        [FieldName("receiptText")]
        public string ReceiptText { get; set; }

        /// <summary>
        /// The three verification flags are nullable bools, so "not reported" stays distinct from
        /// false. Each one is serialized only when it has a value.
        /// </summary>
        [FieldName("pinVerified")]
        public bool? PinVerified { get; set; }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializePinVerified() => PinVerified != null;

        [FieldName("deviceVerified")]
        public bool? DeviceVerified { get; set; }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeDeviceVerified() => DeviceVerified != null;

        [FieldName("sigRequired")]
        public bool? SignatureRequired { get; set; }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeSignatureRequired() => SignatureRequired != null;

        /// <summary>
        /// A null tip is omitted. That differs from ApprovedAmount, which always writes 0.
        /// </summary>
        [FieldName("tipAmount")]
        public decimal? TipAmount { get; set; }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeTipAmount() => TipAmount != null;

        [FieldName("cashBackAmount")]
        public decimal? CashBackAmount { get; set; }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeCashBackAmount() => CashBackAmount != null;

        /// <summary>
        /// In-memory only: XmlIgnore keeps it out of XML, and there is no FieldName.
        /// </summary>
        [XmlIgnore]
        public string Sim2PMSData { get; set; }

        /// <summary>
        /// Read-only, so XmlSerializer skips it; it is recomputed from MaskedCardNumber on each
        /// read.
        /// </summary>
        public string MaskedLastFour
        {
            get
            {
                // have to build this from the fields that FCC supplies
                if (MaskedCardNumber == null)
                    return null;
                // Keeps everything after the first six characters and puts six X's in their place.
                // For example, "411111******1234" becomes "XXXXXX******1234". A six-character
                // input yields just "XXXXXX", and anything shorter makes Substring throw
                // ArgumentOutOfRangeException.
                return 
                    "XXXXXX" +
                    MaskedCardNumber.Substring(6);
            }
        }

        public POSResponse Clone()
        {
            // MemberwiseClone copies every field, including those of the base class, one level
            // deep. Strings and nullable values are effectively independent afterwards, but
            // ResponseCardData still points to the same CardDataBlock in both objects, so mutating
            // its contents affects both.
            return (POSResponse)MemberwiseClone();
        }

        #region Obsolete fields
        /// <summary>
        /// The XML element is "Decision" while the FieldName is "decision"; the two name lists
        /// differ in case and must be changed separately.
        /// </summary>
        [FieldName("decision")]
		[XmlElement("Decision")]
		public string Decision { get; set; }
        [FieldName("errorCode")]
        [XmlElement("ErrorCode")]
        public string ErrorCode { get; set; }

		/// <summary>
		/// Excluded from both XML and property grids and has no FieldName, so it is never
		/// serialized.
		/// </summary>
		[XmlIgnore]
		[Browsable(false)]
        public string ProcessorCode { get; set; }

        [FieldName("message")]
		[XmlElement("Message")]
		public string Message { get; set; }
        /// <summary>
        /// Not serialized directly; it reaches XML only as text through ResponseCardDataString.
        /// </summary>
        [XmlIgnore]
        public CardDataBlock ResponseCardData { get; set; }

        [XmlElement("ResponseCardData"), Browsable(false)]
        public string ResponseCardDataString
        {
            // Returns null when there is no card data, and XmlSerializer then writes no
            // ResponseCardData element.
            get { return ResponseCardData?.Serialize(); }
            // During deserialization XmlSerializer calls this setter, so every parsed value
            // replaces the whole ResponseCardData object rather than merging into it.
            set { ResponseCardData = CardDataBlock.Parse(value); }
        }

        [FieldName("deviceSerialNumber")]
        public string DeviceSerialNumber { get; set; }
        /// <summary>
        /// The device fields below follow the same pattern: each has a ShouldSerialize method that
        /// drops it when null. Property grids also call these methods to decide whether a value
        /// differs from its default.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeDeviceSerialNumber() => DeviceSerialNumber != null;

        [FieldName("deviceModel")]
        public string DeviceModel { get; set; }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeDeviceModel() => DeviceModel != null;

        [FieldName("firmwareVersion")]
        public string FirmwareVersion { get; set; }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeFirmwareVersion() => FirmwareVersion != null;

        [FieldName("emvEnabled")]
        public string EmvEnabled { get; set; }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeEmvEnabled() => EmvEnabled != null;

        [FieldName("batteryLevel")]
        public string BatteryLevel { get; set; }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeBatteryLevel() => BatteryLevel != null;

        [FieldName("batteryStatus")]
        public string BatteryStatus { get; set; }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeBatteryStatus() => BatteryStatus != null;

        [FieldName("cardData")]
        public string CardData { get; set; }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeCardData() => CardData != null;

        /// <summary>
        /// Brand and the check fields that follow have no ShouldSerialize method; for strings,
        /// XmlSerializer already leaves out null values unless IsNullable is requested.
        /// </summary>
        [FieldName("brand")]
        public string Brand { get; set; }

        [FieldName("checkTransactionStatus")]
        public string CheckTransactionStatus { get; set; }

        [FieldName("checkTraceId")]
        public string CheckTraceId { get; set; }

        [FieldName("checkApprovalCode")]
        public string CheckApprovalCode { get; set; }

        [FieldName("checkNumber")]
        public string CheckNumber { get; set; }

        [FieldName("checkReturnFee")]
        public string CheckReturnFee { get; set; }

        [FieldName("checkReturnNote")]
        public string CheckReturnNote { get; set; }

        [FieldName("checkTerminalId")]
        public string CheckTerminalId { get; set; }

        [FieldName("checkMerchantId")]
        public string CheckMerchantId { get; set; }

        [FieldName("checkDenialRecordNumber")]
        public string CheckDenialRecordNumber { get; set; }

        [FieldName("lastReplayAttempt ")]
        public string LastReplayAttempt { get; set; }

        [FieldName("paymentDate")]
        public string PaymentDate { get; set; }
        #endregion

        /// <summary>
        /// The only mapped value here without a FieldName, so it serializes under its property
        /// name; it is written only when it is not unspecified.
        /// </summary>
        public ReceiptDataFormat ReceiptFormat { get; set; }
        public bool ShouldSerializeReceiptFormat() => ReceiptFormat != ReceiptDataFormat.unspecified;

        [FieldName("receiptCulture")]
        public string ReceiptCulture { get; set; }
    }
}
