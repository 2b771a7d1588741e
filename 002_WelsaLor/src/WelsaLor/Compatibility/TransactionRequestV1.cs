/*
 * Describes one transaction request as a flat set of settable properties, most tagged with a
 * FieldName label, with the class itself tagged with the message label "TRANS_REQ". Some
 * properties use explicit backing fields and others are auto-properties; the two styles behave the
 * same, apart from the initial value given to TransactionMode. The item list is not held as
 * objects but as a serialized string in SerialItems, which the Items property converts on each get
 * and set. RequestType is fixed to Transaction, so every instance reports the same request kind
 * whatever its contents.
 */
using System;

using System.Xml.Serialization;
using Freeway.Clients.SoapWebReference;
using WelsaLor.Meta;
using WelsaLor.Utilities;

namespace WelsaLor.Compatibility
{
    /// <summary>
    /// Transaction request message. 
    /// </summary>
    [Serializable]
    [WelsaLor.Meta.MessageStructure("TRANS_REQ")]
	public class TransactionRequestV1 : RequestBase
	{
        /// <summary>
        /// Each property carries the name given in its FieldName label rather than its own name.
        /// Several properties below have labels that differ from their names, so renaming a
        /// property does not change its label.
        /// </summary>
        [FieldName("storeId")]
        public string StoreId
        {
            get { return _storeId; }
            set { _storeId = value; }
        }
        private string _storeId;

        [FieldName("terminalId")]
        public string TerminalId
        {
            
            get { return _terminalId; }
            set { _terminalId = value; }
        }
        private string _terminalId;

        [FieldName("customerId")]
        public string CustomerId
        {
            
            get { return _customerId; }
            set { _customerId = value; }
        }
        private string _customerId;

        [FieldName("clerkId")]
        public string ClerkId
        {
            
            get { return _clerkId; }
            set { _clerkId = value; }
        }
        private string _clerkId;

        [FieldName("merchantReferenceCode")]
        public string MerchantReferenceCode
        {
            
            get { return _merchantReferenceCode; }
            set { _merchantReferenceCode = value; }
        }
        private string _merchantReferenceCode;

        /// <summary>
        /// The property is InvoiceNumber and the label is invoiceNumber, but the value is stored in
        /// _checkNumber. Code inside the class that touches the field directly must use that name.
        /// </summary>
        [FieldName("invoiceNumber")]
        public string InvoiceNumber
        {
            
            get { return _checkNumber; }
            set { _checkNumber = value; }
        }
        private string _checkNumber;

        /// <summary>
        /// Labelled chargeAmount although the property is TransactionAmount. Because it is a
        /// non-nullable decimal, an amount that was never set reads as 0, not as absent.
        /// </summary>
        [FieldName("chargeAmount")]
        public decimal TransactionAmount
        {
            get { return _transactionAmount; }
            set { _transactionAmount = value; }
        }
        private decimal _transactionAmount;

        /// <summary>
        /// Held as a string, unlike the bool flags further down. Null is its unset state, and no
        /// value is checked here.
        /// </summary>
        [FieldName("allowPartial")]
        public string AllowPartial { get; set; }

        /// <summary>
        /// Nullable amounts like this one keep "not supplied" (null) apart from an explicit 0,
        /// which the non-nullable TransactionAmount cannot do.
        /// </summary>
        [FieldName("taxAmount")]
        public decimal? TaxAmount
        {
            get { return _taxAmount; }
            set { _taxAmount = value; }
        }
        private decimal? _taxAmount;

        [FieldName("customerPONumber")]
        public string CustomerPONumber { get; set; }
        [FieldName("customerPODate")]
        public string CustomerPODate { get; set; }
        [FieldName("customerCode")]
        public string CustomerCode { get; set; }
        [FieldName("hstAmount")]
        public decimal? HSTAmount { get; set; }
        [FieldName("gstAmount")]
        public decimal? GSTAmount { get; set; }
        [FieldName("pstAmount")]
        public decimal? PSTAmount { get; set; }
        [FieldName("qstAmount")]
        public decimal? QSTAmount { get; set; }
        [FieldName("tipAmount")]
        public decimal? TipAmount { get; set; }
        [FieldName("registerNumber")]
        public string RegisterNumber { get; set; }

        [FieldName("transType")]
        public TransactionType TransactionType { get { return _transactionType; } set { _transactionType = value; } }
        private TransactionType _transactionType;

        /// <summary>
        /// Unlike the properties around it, Options has no FieldName label.
        /// </summary>
        public TransactionOptions Options
        {
            get { return _options; }
            set { _options = value; }
        }
        private TransactionOptions _options;

        /// <summary>
        /// Labelled cardSource, while its type is PaymentDataSource.
        /// </summary>
        [FieldName("cardSource")]
        public PaymentDataSource PaymentDataSource
        {
            get { return _paymentDataSource; }
            set { _paymentDataSource = value; }
        }
        private PaymentDataSource _paymentDataSource;

        [FieldName("cashBackAmount")]
        public decimal? CashBackAmount
        {
            get { return _cashBackAmount; }
            set { _cashBackAmount = value; }
        }
        private decimal? _cashBackAmount;

        [FieldName("binRate")]
        public decimal? BinRate
        {
            get { return _binRate; }
            set { _binRate = value; }
        }
        private decimal? _binRate;

        [FieldName("dccAmount")]        
        public decimal? DCCAmount
        {
            get { return _dccAmount; }
            set { _dccAmount = value; }
        }
        private decimal? _dccAmount;

        [FieldName("partialAmount")]
        public decimal? PartialAmount
        {
            get { return _partialAmount; }
            set { _partialAmount = value; }
        }
        private decimal? _partialAmount;

        [FieldName("cardType")]
        public string CardType { get; set; }
        
        /// <summary>
        /// Labelled requestId, the same label that the OPERA_RSP response uses for its RequestId.
        /// </summary>
        [FieldName("requestId")]        
        public string RequestId
        {
            get { return _requestId; }
            set { _requestId = value; }
        }
        private string _requestId;


        [FieldName("transMode")]
        public TransactionMode TransactionMode
        {
            get { return _transMode; }
            set { _transMode = value; }
        }
        /// <summary>
        /// A new request starts in SaleMode. This is the only property here with an initial value
        /// other than the type default, so callers that want another mode must set it.
        /// </summary>
        private TransactionMode _transMode = TransactionMode.SaleMode;

        [FieldName("industryDataType")]
        public string IndustryDataType { get; set; }
        [FieldName("folioNumber")]
        public string FolioNumber { get; set; }
        [FieldName("checkinDate")]
        public string CheckinDate { get; set; }
        [FieldName("checkoutDate")]
        public string CheckoutDate { get; set; }
        [FieldName("expectedDuration")]
        public string ExpectedDuration { get; set; }
        [FieldName("roomRate")]
        public string RoomRate { get; set; }
        /// <summary>
        /// Plain bool flags like this one read false when never set, so an unset flag and an
        /// explicit false cannot be told apart.
        /// </summary>
        [FieldName("useDcc")]
        public bool UseDcc { get; set; }
        [FieldName("dCCInquiryOnly")]
        public bool DCCInquiryOnly { get; set; }
        [FieldName("firstSixDigits")]
        public string FirstSixDigits { get; set; }
        [FieldName("clientApplication")]
        public string ClientApplication { get; set; }
        [FieldName("clientApplicationVersion")]
        public string ClientApplicationVersion { get; set; }
        [FieldName("clientEnvironment")]
        public string ClientEnvironment { get; set; }
        [FieldName("foreignAmt")]
        public string ForeignAmt { get; set; }
        [FieldName("exchangeRate")]
        public string ExchangeRate { get; set; }
        [FieldName("foreignCurrency")]
        public string ForeignCurrency { get; set; }
        [FieldName("foreignCurrencyAlpha")]
        public string ForeignCurrencyAlpha { get; set; }
        [FieldName("margin")]
        public string Margin { get; set; }
        [FieldName("currencyIndicator")]
        public string CurrencyIndicator { get; set; }
        [FieldName("binCurrencyCode")]
        public string BinCurrencyCode { get; set; }
        [FieldName("entryMode")]
        public string EntryMode { get; set; }
        
        [FieldName("maskedCardNumber")]
        public string MaskedCardNumber { get; set; }
        [FieldName("nameOnCard")]
        public string NameOnCard { get; set; }
        [FieldName("firstName")]
        public string FirstName { get; set; }
        [FieldName("lastName")]
        public string LastName { get; set; }
        [FieldName("street1")]
        public string Street1 { get; set; }
        [FieldName("street2")]
        public string Street2 { get; set; }
        [FieldName("city")]
        public string City { get; set; }
        [FieldName("state")]
        public string State { get; set; }
        [FieldName("postalCode")]
        public string PostalCode { get; set; }
        [FieldName("enableAVS")]
        public string EnableAVS { get; set; }
        [FieldName("createTokenOnly")]
        public bool CreateTokenOnly { get; set; }
        [FieldName("tokenType")]
        public string TokenType { get; set; }
        /// <summary>
        /// The label text orginalAmount is spelled differently from the property name, and it is
        /// the label that is carried. Unlike the decimal amounts above, this amount is a string.
        /// </summary>
        [FieldName("orginalAmount")]
        public string OriginalAmount { get; set; }
        [FieldName("transactionTime")]
        public string TransactionTime { get; set; }
        
        [FieldName("cardNumber")]
        public string CardNumber { get; set; }
        
        [FieldName("expiryDate")]
        public string ExpiryDate { get; set; }
        
        [FieldName("cvNumber")]
        public string CvNumber { get; set; }
        [FieldName("chipData")]
        public string ChipData { get; set; }
        [FieldName("sigData")]
        public string SigData { get; set; }
        [FieldName("isRefund")]
        public bool IsRefund { get; set; }
        [FieldName("forceOffline")]
        public bool ForceOffline { get; set; }
        [FieldName("updateToken")]
        public bool UpdateToken { get; set; }
        [FieldName("verbalAuthCode")]
        public string VerbalAuthCode { get; set; }
        [FieldName("floorLimit")]
        public decimal? FloorLimit { get; set; }
        [FieldName("offline")]
        public bool Offline { get; set; }
        [FieldName("getSignature")]
        public bool GetSignature { get; set; }
        [FieldName("forceDeviceUpdate")]
        public bool ForceDeviceUpdate { get; set; }
        [FieldName("cardRead")]
        public bool CardRead { get; set; }
        [FieldName("abort")]
        public bool Abort { get; set; }
        [FieldName("tokenDynExp")]
        public bool TokenDynExp { get; set; }
        [FieldName("quickServeFloorLimit")]
        public decimal? QuickServeFloorLimit { get; set; }
        
        /// <summary>
        /// Items has no FieldName label and no storage of its own. The getter rebuilds an array
        /// from SerialItems on every read, and the setter overwrites SerialItems. Changes to a
        /// returned array therefore reach SerialItems only once that array is assigned back.
        /// </summary>
        public Item[] Items
        {
            get { return Serialize.Deserialize<Item[]>(SerialItems, false); }
            set { SerialItems = Serialize.SerializeForTransportOrStorage(value); }
        }
        /// <summary>
        /// This labelled string carries the item list for Items. Setting it directly replaces what
        /// Items returns on its next read.
        /// </summary>
        [FieldName("serialItems")]
        public string SerialItems { get; set; }

        [FieldName("isToken")]
        public bool IsToken { get; set; }

        [FieldName("roomNumber")]
        public string RoomNumber { get; set; }

        /// <summary>
        /// The lower-case name is kept as it stands. It shares its label with authAndCaptureOnly on
        /// the OPERA_RSP response.
        /// </summary>
        [FieldName("authAndCaptureOnly")]
        public bool authAndCaptureOnly { get; set; }

        [FieldName("sigCaptured")]
        public bool SigCaptured { get; set; } 

		/// <summary>
		/// Overrides the RequestBase member with a fixed Transaction value and no setter, so the
		/// request kind cannot be changed on an instance.
		/// </summary>
		public override RequestType RequestType
		{
			get { return RequestType.Transaction; }
		}

	}
}
