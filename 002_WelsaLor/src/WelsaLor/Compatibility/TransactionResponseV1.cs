/*
 * Holds one transaction response as a flat set of properties. Each property that has a FieldName
 * attribute carries its external key in that attribute, and the class as a whole is tagged with
 * the TRANS_RSP message name. A few properties keep explicit private backing fields. SigCapData is
 * kept out of XML serialization. Clone returns a shallow copy.
 */
using System;

using System.Xml.Serialization;
using WelsaLor.Meta;

namespace WelsaLor.Compatibility
{
    /// <summary>
    /// The MessageStructure name and each FieldName string form the external contract, so renaming
    /// a C# member leaves the key unchanged, while editing an attribute string changes it.
    /// </summary>
    [Serializable()]
    [MessageStructure("TRANS_RSP")]
    public class TransactionResponseV1 : ResponseBase
    {
        private string _merchantReferenceCode;
        private string _checkNumber;
        /// <summary>
        /// These nullable decimals stay null until set, so a response with no partial approval or
        /// balance can be told apart from one carrying zero; ApprovedAmount is a plain decimal and
        /// reads 0 when unset.
        /// </summary>
        private decimal? _partialApproval;
        private decimal? _accountBalance;
        [XmlIgnore]
        private MsrLib.ISigCapData _sigCapData;

        [FieldName("requestId")]
        public string RequestId { get; set; }

        [FieldName("accountBalance")]
        public decimal? AccountBalance
        {
            get { return _accountBalance; }
            set { _accountBalance = value; }
        }

        [FieldName("partialApproval")]
        public decimal? PartialApproval
        {
            get { return _partialApproval; }
            set { _partialApproval = value; }
        }

        /// <summary>
        /// PartialAmount is a string kept separately from the decimal PartialApproval, and nothing
        /// in this class keeps the two consistent.
        /// </summary>
        [FieldName("partialAmount")]
        public string PartialAmount { get; set; }

        /// <summary>
        /// Several keys differ from their property names: ApprovedAmount maps to "amount",
        /// MaskedCardNumber to "maskedCard", ApprovalCode to "authCode" and ExpiryDate to
        /// "cardExp".
        /// </summary>
        [FieldName("amount")]
        public decimal ApprovedAmount { get; set; }

        [FieldName("maskedCard")]
        public string MaskedCardNumber { get; set; }

        [FieldName("authCode")]
        public string ApprovalCode { get; set; }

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

        [FieldName("foreignAmount")]
        public string ForeignAmount { get; set; }

        [FieldName("margin")]
        public string Margin { get; set; }

        [FieldName("merchantReferenceCode")]
        public string MerchantReferenceCode
        {
            get { return _merchantReferenceCode; }
            set { _merchantReferenceCode = value; }
        }

        /// <summary>
        /// CheckNumber is exposed under the key "invoiceNumber", not under a check-related name.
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

        /// <summary>
        /// The key "originalchipData" uses a lowercase c, unlike "chipData" below, and must stay
        /// spelled exactly this way to match.
        /// </summary>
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

        [FieldName("formattedReceiptData")]
        public string FormattedReceiptData { get; set; }

        [FieldName("printFlag")]
        public string PrintFlag { get; set; }

        [FieldName("promptMessage")]
        public string PromptMessage { get; set; }

        [FieldName("emvAID")]
        public string emvAID { get; set; }

        [FieldName("emvTVR")]
        public string emvTVR { get; set; }

        [FieldName("emvIAD")]
        public string emvIAD { get; set; }

        [FieldName("emvTSI")]
        public string emvTSI { get; set; }

        [FieldName("emvARC")]
        public string emvARC { get; set; }

        /// <summary>
        /// Each TagXXXX property is named after its key and holds a raw string with no parsing
        /// here; EMVTagData further down is a separate value that is not derived from or synced
        /// with these.
        /// </summary>
        [FieldName("tag50")]
        public string Tag50 { get; set; }

        [FieldName("tag5F2A")]
        public string Tag5F2A { get; set; }

        [FieldName("tag5F34")]
        public string Tag5F34 { get; set; }

        [FieldName("tag82")]
        public string Tag82 { get; set; }

        [FieldName("tag95")]
        public string Tag95 { get; set; }

        [FieldName("tag9A")]
        public string Tag9A { get; set; }

        [FieldName("tag9C")]
        public string Tag9C { get; set; }

        [FieldName("tag9F02")]
        public string Tag9F02 { get; set; }

        [FieldName("tag9F03")]
        public string Tag9F03 { get; set; }

        [FieldName("tag9F07")]
        public string Tag9F07 { get; set; }

        [FieldName("tag9F0D")]
        public string Tag9F0D { get; set; }

        [FieldName("tag9F0E")]
        public string Tag9F0E { get; set; }

        [FieldName("tag9F0F")]
        public string Tag9F0F { get; set; }

        [FieldName("tag9F10")]
        public string Tag9F10 { get; set; }

        [FieldName("tag9F12")]
        public string Tag9F12 { get; set; }

        [FieldName("tag9F1A")]
        public string Tag9F1A { get; set; }

        [FieldName("tag9F26")]
        public string Tag9F26 { get; set; }

        [FieldName("tag9F27")]
        public string Tag9F27 { get; set; }

        [FieldName("tag9F34")]
        public string Tag9F34 { get; set; }

        [FieldName("tag9F36")]
        public string Tag9F36 { get; set; }

        [FieldName("tag9F37")]
        public string Tag9F37 { get; set; }

        [FieldName("tagDF03")]
        public string TagDF03 { get; set; }

        [FieldName("tagDF04")]
        public string TagDF04 { get; set; }

        [FieldName("tagDF05")]
        public string TagDF05 { get; set; }


        [FieldName("emvTagData")]
        public string EMVTagData { get; set; }

        [FieldName("nameOnCard")]
        public string NameOnCard { get; set; }

        // Card Issuer Name
        public string CardIssuerName { get; set; }

        [FieldName("cardData")]
        public string CardData { get; set; }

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

        [FieldName("cVMMethod")]
        public string CVMMethod { get; set; }

        /// <summary>
        /// From EncMode onward the keys begin with a capital letter, unlike the camelCase keys
        /// above, so they are not interchangeable with lowercased forms.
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

        /// <summary>
        /// XmlSerializer cannot serialize an interface-typed member, so without XmlIgnore building
        /// a serializer for this type would throw.
        /// </summary>
        [XmlIgnore]
        public MsrLib.ISigCapData SigCapData
        {
            get { return _sigCapData; }
            set { _sigCapData = value; }
        }

        public TransactionResponseV1 Clone()
        {
            // MemberwiseClone copies every field, including those of ResponseBase, but only
            // shallowly: the copy and the original share the same SigCapData object, so changes
            // made through one are seen by the other.
            return (TransactionResponseV1)this.MemberwiseClone();
        }
    }
}
