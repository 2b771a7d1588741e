/*
 * Holds the result of a payment transaction as a flat set of settable properties, each tagged with
 * a FieldName that gives its wire name. Optional values are nullable or reference-typed and paired
 * with ShouldSerializeX methods, which Json.NET and XmlSerializer call to leave a member out while
 * it is null or unspecified. Receipt chip data travels as base64 text: its FieldName names static
 * serialize and deserialize helpers, and a separate string property carries the same value for
 * XML. Clone makes a shallow copy, and ToJsonString writes the object with Json.NET.
 */
using System;
using System.ComponentModel;
using MsrLib;
using Newtonsoft.Json;
using WelsaLor.Meta;
using WelsaLor.Util;
using WelsaLor.Utilities;

namespace WelsaLor
{
    [Serializable]
    [MessageStructure("POITRANS_RSP")]
    public class TransactionResponse : ResponseBase
    {
        /// <summary>
        /// Wire names come from FieldName and often differ from the property names, so look up the
        /// attribute rather than the property when matching a message field.
        /// </summary>
        [FieldName("requestId")]
        public string RequestId { get; set; }

        [FieldName("prevRequestId")]
        public string PrevRequestId { get; set; }

        private decimal? _accountBalance;
        [FieldName("accountBalance")]
        public decimal? AccountBalance
        {
            get { return _accountBalance; }
            set { _accountBalance = value; }
        }

        private decimal? _partialApproval;
        [FieldName("partialApproval")]
        public decimal? PartialApproval
        {
            get { return _partialApproval; }
            set { _partialApproval = value; }
        }

        /// <summary>
        /// PartialAmount is free text kept separately from the decimal PartialApproval above;
        /// neither is derived from the other.
        /// </summary>
        [FieldName("partialAmount")]
        public string PartialAmount { get; set; }

        /// <summary>
        /// Not nullable, so it is always written and reads 0 when never set.
        /// </summary>
        [FieldName("amount")]
        public decimal ApprovedAmount { get; set; }

        [FieldName("amountDelta")]
        public Nullable<decimal> AmountDelta { get; set; }
        /// <summary>
        /// EditorBrowsable(Never) only hides this helper from IntelliSense; serializers still find
        /// it by its ShouldSerialize name.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeAmountDelta() { return AmountDelta.HasValue; }

        [FieldName("maskedCard")]
        public string MaskedCardNumber { get; set; }

        [FieldName("authCode")]
        public string ApprovalCode { get; set; }

        [FieldName("authDate")]
        public string ApprovalDate { get; set; }

        /// <summary>
        /// An int that defaults to 0 and has no ShouldSerialize helper, so it is always written.
        /// </summary>
        [FieldName("cardType")]
        public int CardTypeCode { get; set; }

        [FieldName("token")]
        public string Token { get; set; }

        [FieldName("cardExp")]
        public string ExpiryDate { get; set; }

        [FieldName("useDcc")]
        public bool DccElected { get; set; }

        [FieldName("authAndCaptureOnly")]
        public bool authAndCaptureOnly { get; set; }

        [FieldName("exchangeRate")]
        public string ExchangeRate { get; set; }

        [FieldName("foreignCurrency")]
        public string ForeignCurrency { get; set; }

        [FieldName("foreignCurrencyAlpha")]
        public string ForeignCurrencyAlpha { get; set; }

        [FieldName("foreignCurrencyScale")]
        public string ForeignCurrencyScale { get; set; }

        [FieldName("foreignAmount")]
        public string ForeignAmount { get; set; }

        [FieldName("margin")]
        public string Margin { get; set; }

        [FieldName("hostData")]
        public string HostData { get; set; }

        private string _merchantReferenceCode;
        [FieldName("merchantReferenceCode")]
        public string MerchantReferenceCode
        {
            get { return _merchantReferenceCode; }
            set { _merchantReferenceCode = value; }
        }

        private string _checkNumber;
        /// <summary>
        /// CheckNumber carries the wire name "invoiceNumber", while CheckCheckNumber further down
        /// carries "checkNumber"; keep the two apart when editing.
        /// </summary>
        [FieldName("invoiceNumber")]
        public string CheckNumber
        {
            get { return _checkNumber; }
            set { _checkNumber = value; }
        }
        [FieldName("sigCaptured")]
        public bool SigCaptured { get; set; }

        [FieldName("entryMode")]
        public string EntryMode { get; set; }

        [FieldName("originalchipData")]
        public string OriginalChipData { get; set; }

        [FieldName("chipData")]
        public string ChipData { get; set; }

        [FieldName("signature")]
        public string Signature { get; set; }

        [FieldName("network")]
        public string Network { get; set; }

        [FieldName("requestType")]
        public string RequestType { get; set; }

        [FieldName("batchNumOrBusinessDate")]
        public string BatchNumOrBusinessDate { get; set; }

        [FieldName("printFlag")]
        public string PrintFlag { get; set; }

        [FieldName("promptMessage")]
        public string PromptMessage { get; set; }

        /// <summary>
        /// The helper methods are linked by string name, so renaming SerializeReceiptChipData or
        /// DeserializeReceiptChipData breaks the link without a compile error. XmlIgnore keeps
        /// XmlSerializer off the ChipData object itself.
        /// </summary>
        [FieldName("receiptChipData", 
            SerializeMethod = "SerializeReceiptChipData", 
            DeserializeMethod = "DeserializeReceiptChipData")]
        [System.Xml.Serialization.XmlIgnore]
        public MsrLib.ChipData ReceiptChipData { get; set; }
        /// <summary>
        /// Read-only in effect: the getter computes base64 from ReceiptChipData, and the setter
        /// discards its value, so reading XML back leaves ReceiptChipData unset.
        /// </summary>
        [System.Xml.Serialization.XmlElement("receiptChipData")]
        public string _Xml_ReceiptChipData
        {
            get { return SerializeReceiptChipData(ReceiptChipData); }
            set { /* no-op */ }
        }
        /// <summary>
        /// Null and empty both come out as null. A ChipData with Count 0 yields null rather than
        /// "", so an empty value comes back as null.
        /// </summary>
        public static string SerializeReceiptChipData(MsrLib.ChipData value)
        {
            if (value == null) return null;
            if (value.Count == 0) return null;
            else return Convert.ToBase64String(value.Serialize());
        }
        /// <summary>
        /// Returns true in every case that returns. Null input gives a null result, and text that
        /// is not base64 throws FormatException from Convert.FromBase64String rather than returning
        /// false.
        /// </summary>
        public static bool DeserializeReceiptChipData(string value, out MsrLib.ChipData result)
        {
            if (value == null) { result = null; return true; }
            else
            {
                var data = Convert.FromBase64String(value);
                result = new MsrLib.ChipData(data);
                return true;
            }
        }

        [FieldName("nameOnCard")]
        public string NameOnCard { get; set; }

        /// <summary>
        /// Unlike its neighbours, this property has no FieldName attribute.
        /// </summary>
        public string CardIssuerName { get; set; }

        [FieldName("cardData")]
        public string CardData { get; set; }

        [FieldName("responseCardData")]
        public string ResponseCardData { get; set; }
        /// <summary>
        /// A null block clears ResponseCardData; otherwise the block's own serialized string is
        /// stored.
        /// </summary>
        public void SetResponseCardData(CardDataBlock cdb) { ResponseCardData = (cdb == null) ? null : cdb.Serialize(); }

        [FieldName("tokenExpiration")]
        public string TokenExpiration { get; set; }

        [FieldName("avsCode")]
        public string AvsCode { get; set; }

        [FieldName("avsCodeRaw")]
        public string AvsCodeRaw { get; set; }

        [FieldName("cvCode")]
        public string CvCode { get; set; }

        [FieldName("cvCodeRaw")]
        public string CvCodeRaw { get; set; }

        [FieldName("dCCDisclaimer")]
        public string DCCDisclaimer { get; set; }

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

        [FieldName("receiptMessage")]
        public string ReceiptMessage { get; set; }

        [FieldName("reconciliationId")]
        public string ReconciliationId { get; set; }

        [FieldName("networkLabel")]
        public string NetworkLabel { get; set; }

        [FieldName("networkProgramId")]
        public string NetworkProgramId { get; set; }

        /// <summary>
        /// XmlSerializer leaves out a member that equals its DefaultValue, so false is not written
        /// to XML.
        /// </summary>
        [FieldName("chipaac")]
        [DefaultValue(false)]
        public bool ChipDecline { get; set; }

        [FieldName("tacdn")]
        public string TACDenial { get; set; }

        [FieldName("taco")]
        public string TACOnline { get; set; }

        [FieldName("tacdf")]
        public string TACDefault { get; set; }

        [FieldName("pinVerified")]
        public bool? PinVerified { get; set; }
        /// <summary>
        /// Tri-state: null is left out, while both true and false are written.
        /// </summary>
        public bool ShouldSerializePinVerified() { return PinVerified.HasValue; }

        [FieldName("deviceVerified")]
        public bool? DeviceVerified { get; set; }
        public bool ShouldSerializeDeviceVerified() { return DeviceVerified.HasValue; }

        [FieldName("sigRequired")]
        public bool? SignatureRequired { get; set; }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeSignatureRequired() { return SignatureRequired.HasValue; }

        [FieldName("tipAmount")]
        public decimal? TipAmount { get; set; }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeTipAmount() { return TipAmount.HasValue; }

        [FieldName("cashBackAmount")]
        public decimal? CashBackAmount { get; set; }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeCashBackAmount() { return CashBackAmount.HasValue; }

        [FieldName("brand")]
        public string Brand { get; set; }
        
        [FieldName("signatureFormat")]
        public SignatureFormatType SignatureFormat { get; set; }
        /// <summary>
        /// The format is left out while it stays at the unspecified enum value.
        /// </summary>
        public bool ShouldSerializeSignatureFormat() { return SignatureFormat != SignatureFormatType.unspecified; }

        [FieldName("deviceSerialNumber")]
        public string DeviceSerialNumber { get; set; }
        /// <summary>
        /// These device-info strings are left out only when null; an empty string is still written.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeDeviceSerialNumber() { return DeviceSerialNumber != null; }

        [FieldName("deviceModel")]
        public string DeviceModel { get; set; }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeDeviceModel() { return DeviceModel != null; }

        [FieldName("firmwareVersion")]
        public string FirmwareVersion { get; set; }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeFirmwareVersion() { return FirmwareVersion != null; }

        [FieldName("emvEnabled")]
        public string EmvEnabled { get; set; }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeEmvEnabled() { return EmvEnabled != null; }

        [FieldName("batteryLevel")]
        public string BatteryLevel { get; set; }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeBatteryLevel() { return BatteryLevel != null; }

        [FieldName("batteryStatus")]
        public string BatteryStatus { get; set; }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeBatteryStatus() { return BatteryStatus != null; }

        [FieldName("checkTransactionStatus")]
        public string CheckTransactionStatus { get; set; }

        [FieldName("checkTraceId")]
        public string CheckTraceId { get; set; }

        [FieldName("checkApprovalCode")]
        public string CheckApprovalCode { get; set; }

        /// <summary>
        /// Wire name "checkNumber" belongs to this property, not to CheckNumber above.
        /// </summary>
        [FieldName("checkNumber")]
        public string CheckCheckNumber { get; set; }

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

        [FieldName("donationAmount")]
        public decimal? DonationAmount { get; set; }
        /// <summary>
        /// The donation fields follow the same rule: each is left out while null.
        /// </summary>
        public bool ShouldSerializeDonationAmount() { return DonationAmount.HasValue; }

        [FieldName("donationProvider")]
        public string DonationProvider { get; set; }
        public bool ShouldSerializeDonationProvider() { return DonationProvider != null; }

        [FieldName("donationCharityMerchantNumber")]
        public string DonationCharityMerchantNumber { get; set; }
        public bool ShouldSerializeDonationCharityMerchantNumber() { return DonationCharityMerchantNumber != null; }

        [FieldName("donationDisclaimer")]
        public string DonationDisclaimer { get; set; }
        public bool ShouldSerializeDonationDisclaimer() { return DonationDisclaimer != null; }

        /// <summary>
        /// Browsable(false) hides this field from property grids. Json.NET does not read XmlIgnore,
        /// so ToJsonString still includes this public field.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        [Browsable(false)]
        public MsrLib.ISigCapData SigCapDataObject;

        /// <summary>
        /// Kept out of XML by XmlIgnore but, as a public field, still written by ToJsonString.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool IsFromSynolix;

        public TransactionResponse Clone()
        {
            // The copy is shallow: ReceiptChipData and SigCapDataObject are shared by reference
            // between the original and the clone.
            return (TransactionResponse)this.MemberwiseClone();
        }

		public string ToJsonString()
		{
			// Uses Json.NET's defaults, or JsonConvert.DefaultSettings if the program sets them.
			// Json.NET honours the ShouldSerializeX methods but ignores XmlIgnore.
			return JsonConvert.SerializeObject(this);
		}
    }
}
