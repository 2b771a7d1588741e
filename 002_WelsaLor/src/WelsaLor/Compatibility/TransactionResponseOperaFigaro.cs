using System;


using System.Linq;
using System.Xml.Serialization;
using Freeway.Clients.SoapWebReference;
using MsrLib;
using WelsaLor.Meta;
using WelsaLor.Utilities;

namespace WelsaLor.Compatibility
{
    /// <summary>
    /// Members marked XmlIgnore are left out by XmlSerializer; those with a FieldName attribute
    /// carry the message fields.
    /// </summary>
    [Serializable]
    [WelsaLor.Meta.MessageStructure("OPERA_RSP")]
	public class TransactionResponseOperaFigaro : ResponseBase
	{
        [FieldName("requestId")]
        public string RequestId { get; set; }
        

        #region repsonse fields

        [FieldName("balance")]
        public decimal? AccountBalance
        {
            get { return _accountBalance; }
            set { _accountBalance = value; }
        }
        private decimal? _accountBalance;
        /// <summary>
        /// PartialApproval and PartialAmount are XmlIgnore and have no FieldName, so they are left
        /// out of the XML; ApprovedAmount under "amount" holds the approved value.
        /// </summary>
        [XmlIgnore]
        public decimal? PartialApproval
        {
            get { return _partialApproval; }
            set { _partialApproval = value; }
        }
        
        private decimal? _partialApproval;

        [XmlIgnore]
        public string PartialAmount { get; set; }
        
        /// <summary>
        /// ApprovedAmount is a non-nullable decimal, so a response that never sets it reports zero.
        /// </summary>
        [FieldName("amount")]
        public decimal ApprovedAmount { get; set; }
        
        [FieldName("maskedCard")]
        public string MaskedCardNumber { get; set; }
        
        [FieldName("authCode")]
        public string ApprovalCode { get; set; }

        /// <summary>
        /// CardTypeCode is an int, while the request's CardType is a string under the same
        /// "cardType" name.
        /// </summary>
        [FieldName("cardType")]
        public int CardTypeCode { get; set; }
        
        [FieldName("token")]
        public string Token { get; set; }
        /// <summary>
        /// The "tokenExp" value is held in ExpiryDate; TokenExpiration below is a separate, ignored
        /// member.
        /// </summary>
        [FieldName("tokenExp")]
        public string ExpiryDate { get; set; }

        #endregion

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
        private string _merchantReferenceCode;


        /// <summary>
        /// The "invoiceNumber" value is held in CheckNumber, matching the request's InvoiceNumber.
        /// </summary>
        [FieldName("invoiceNumber")]
        public string CheckNumber
        {
            get { return _checkNumber; }
            set { _checkNumber = value; }
        }
        private string _checkNumber;
        [FieldName("sigCaptured")]
        public bool SigCaptured { get; set; }
        [FieldName("entryMode")]
        public string EntryMode { get; set; }
        /// <summary>
        /// OriginalChipData is ignored in the XML, while ChipData travels under "chipData"; the two
        /// can hold different values.
        /// </summary>
        [XmlIgnore]
        public string OriginalChipData { get; set; }
        [FieldName("chipData")]
        public string ChipData { get; set; }
        [FieldName("signature")]
        public string Signature { get; set; }
               

        #region hidden fields

        /// <summary>Get from the request object</summary>
        [XmlIgnore]
        public string Network { get; set; }

		/// <summary>Get from the request object</summary>
		[XmlIgnore]
		public string RequestType { get; set; }

		/// <summary>Batch Number or Business Date if available. The device response contains these values, but we also need them for logging.</summary>
		[XmlIgnore]
		public string BatchNumOrBusinessDate { get; set; }

		/// <summary>Formatted Receipt Data if available. Added this to the payment response in the IPP350 to allow for receipt printing.</summary>
		[XmlIgnore]
        public string FormattedReceiptData { get; set; }

		/// <summary>Added this to the payment response in the IPP350 to allow for receipt printing.</summary>
		[XmlIgnore]
		public string PrintFlag { get; set; }

		/// <summary>Added this to the payment response.</summary>
		[XmlIgnore]
		public string PromptMessage { get; set; }

		/// <summary>Added this to the transaction response in the IPP350 EMV</summary>
		[XmlIgnore]
		public string emvAID { get; set; }

		/// <summary>Added this to the transaction response in the IPP350 EMV</summary>
		[XmlIgnore]
		public string emvTVR { get; set; }

		/// <summary>Added this to the transaction response in the IPP350 EMV</summary>
		[XmlIgnore]
		public string emvIAD { get; set; }

		/// <summary>Added this to the transaction response in the IPP350 EMV</summary>
		[XmlIgnore]
		public string emvTSI { get; set; }

		/// <summary>Added this to the transaction response in the IPP350 EMV</summary>
		[XmlIgnore]
		public string emvARC { get; set; }

		/// <summary>
		/// Each TagXXXX property is named after an EMV tag and holds its value as a string; all are
		/// left out of the XML.
		/// </summary>
		[XmlIgnore]
		public string Tag50 { get; set; }
		
		[XmlIgnore]
		public string Tag5F2A { get; set; }
		
		[XmlIgnore]
		public string Tag5F34 { get; set; }
		
		[XmlIgnore]
		public string Tag82 { get; set; }
		
		[XmlIgnore]
		public string Tag8E { get; set; }
		
		[XmlIgnore]
		public string Tag95 { get; set; }
		
		[XmlIgnore]
		public string Tag9A { get; set; }
		
		[XmlIgnore]
		public string Tag9C { get; set; }
		
		[XmlIgnore]
		public string Tag9F02 { get; set; }
		
		[XmlIgnore]
		public string Tag9F03 { get; set; }
		
		[XmlIgnore]
		public string Tag9F07 { get; set; }
		
		[XmlIgnore]
		public string Tag9F0D { get; set; }
		
		[XmlIgnore]
		public string Tag9F0E { get; set; }
		
		[XmlIgnore]
		public string Tag9F0F { get; set; }
		
		[XmlIgnore]
		public string Tag9F10 { get; set; }
		
		[XmlIgnore]
		public string Tag9F12 { get; set; }
		
		[XmlIgnore]
		public string Tag9F1A { get; set; }
		
		[XmlIgnore]
		public string Tag9F26 { get; set; }
		
		[XmlIgnore]
		public string Tag9F27 { get; set; }
		
		[XmlIgnore]
		public string Tag9F34 { get; set; }
		
		[XmlIgnore]
		public string Tag9F36 { get; set; }
		
		[XmlIgnore]
		public string Tag9F37 { get; set; }
		
		[XmlIgnore]
		public string TagDF03 { get; set; }
		
		[XmlIgnore]
		public string TagDF04 { get; set; }
		
		[XmlIgnore]
		public string TagDF05 { get; set; } 

		/// <summary>Additional EMV tags. (i.e. '9F10=issuer_cardholder;9F36=1234;..;50=TARJ')</summary>
		[XmlIgnore]
		public string EMVTagData { get; set; } 
		#endregion

		#region response fields from credit card processor
		
		[FieldName("nameOnCard")]
		public string NameOnCard { get; set; }

        /// <summary>
        /// CardIssuerName has neither FieldName nor XmlIgnore, so XmlSerializer still writes it
        /// under its property name.
        /// </summary>
        public string CardIssuerName { get; set; } 

		/// <summary>return card media-specific data, such as chip data on EMV. (very long, base64 encoded)</summary>
		[XmlIgnore]
		[FieldName("CardData")]
		public string CardData { get; set; }

		
		[XmlIgnore]
		public string TokenExpiration { get; set; }
		
		[XmlIgnore]
		public string AvsCode { get; set; }
		
		[XmlIgnore]
		public string AvsCodeRaw { get; set; }
		
		[XmlIgnore]
		public string CvCode { get; set; }
		
		[XmlIgnore]
		public string CvCodeRaw { get; set; }
		
		[XmlIgnore]
		public string DCCDisclaimer { get; set; } 
		#endregion
        
		#region Unencrypted Card Response fields
		
		[XmlIgnore]
		public string CVMMethod { get; set; }		
		[XmlIgnore]
		public string EncMode { get; set; }		
		[XmlIgnore]
		public string MsrType { get; set; }		
		/// <summary>
		/// The raw track, encryption and key serial values are XmlIgnore, so they stay out of the
		/// serialized response.
		/// </summary>
		[XmlIgnore]
		public string Track1 { get; set; }		
		[XmlIgnore]
		public string Track1e { get; set; }		
		[XmlIgnore]
		public string Track1m { get; set; }		
		[XmlIgnore]
		public string Track1len { get; set; }		
		[XmlIgnore]
		public string Track2 { get; set; }		
		[XmlIgnore]
		public string Track2e { get; set; }		
		[XmlIgnore]
		public string Track2m { get; set; }		
		[XmlIgnore]
		public string Track2len { get; set; }
		
		[XmlIgnore]
		public string Tracke { get; set; }		
		[XmlIgnore]
		public string TrackKsn { get; set; }

        [XmlIgnore]
        public ISigCapData SigCapData
        {
            get { return _sigCapData; }
            set { _sigCapData = value; }
        }
        /// <summary>
        /// _sigCapData is private, so XmlSerializer skips it whatever its attribute; SigCapData is
        /// the member that is marked ignored.
        /// </summary>
        [XmlIgnore]
        private ISigCapData _sigCapData;
		
		#endregion       

		#region Everything below was needed to support First Data's EMV tags

		public TransactionResponseOperaFigaro Clone()
		{
			// MemberwiseClone is a shallow copy: strings and SigCapData are shared with the
			// source, not duplicated.
			return ((TransactionResponseOperaFigaro)this.MemberwiseClone());
		}

        /// <summary>
        /// FirstDataEMVTags, unlike the individual tag members, is not ignored and is carried as
        /// one string.
        /// </summary>
        [FieldName("FirstDataEMVTags")]
        public string FirstDataEMVTags { get; set; }

		#endregion			        
	}

}
