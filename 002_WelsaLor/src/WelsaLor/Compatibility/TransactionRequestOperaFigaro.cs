/*
 * Holds the fields of one payment transaction request as a serializable message whose class is
 * tagged with the "OPERA_REQ" message structure. Nearly every property is a plain get/set over a
 * field, and most carry a FieldName key naming that value. Options has no key at all. Items has no
 * key either, because its data lives in SerialItems, which does. Items is the only computed
 * member: it rebuilds the line items from the SerialItems string each time it is read.
 */
using System;
using Freeway.Clients.SoapWebReference;
using WelsaLor.Meta;
using WelsaLor.Utilities;

namespace WelsaLor.Compatibility
{
    /// <summary>
    /// Serializable brings every instance field into runtime serialization, including the
    /// compiler-made backing fields of the auto-properties, so any field added here must be of a
    /// serializable type.
    /// </summary>
    [MessageStructure("OPERA_REQ")]
    [Serializable]
    public class TransactionRequestOperaFigaro : RequestBase
    {
        /// <summary>
        /// Fixed at Transaction for every instance and independent of the TransactionType property,
        /// so setting that property to a void, query or any other kind never changes this value.
        /// </summary>
        public override RequestType RequestType
        {
            get
            {
                return RequestType.Transaction;
            }
        }

        /// <summary>
        /// The identifier fields are strings with no format or length checks here; an unset one
        /// reads as null.
        /// </summary>
        private string _storeId;

        /// <summary>
        /// Storeid
        /// </summary>
        [FieldName("storeId")]
        public String StoreId
        {
            get { return _storeId; }
            set { _storeId = value; }
        }

        private string _terminalId;

        /// <summary>
        /// Terminalid
        /// </summary>
        [FieldName("terminalId")]
        public String TerminalId
        {
            get { return _terminalId; }
            set { _terminalId = value; }
        }

        private string _customerId;

        /// <summary>
        /// Customerid
        /// </summary>
        [FieldName("customerId")]
        public String CustomerId
        {
            get { return _customerId; }
            set { _customerId = value; }
        }

        private string _clerkId;

        /// <summary>
        /// Clerkid
        /// </summary>
        [FieldName("clerkId")]
        public String ClerkId
        {
            get { return _clerkId; }
            set { _clerkId = value; }
        }

        private string _merchantReferenceCode;

        /// <summary>
        /// Merchantrefcode
        /// </summary>
        [FieldName("merchantReferenceCode")]
        public String MerchantReferenceCode
        {
            get { return _merchantReferenceCode; }
            set { _merchantReferenceCode = value; }
        }

        /// <summary>
        /// The backing field is named _checkNumber while the property and its FieldName key say
        /// invoice number; both names refer to this one stored value.
        /// </summary>
        private string _checkNumber;

        /// <summary>
        /// Invoicenumber
        /// </summary>
        [FieldName("invoiceNumber")]
        public String InvoiceNumber
        {
            get { return _checkNumber; }
            set { _checkNumber = value; }
        }

        /// <summary>
        /// Not nullable, so an unset charge amount reads as 0, whereas the tax, tip and other
        /// optional amounts below stay null until assigned.
        /// </summary>
        private decimal _transactionAmount;

        /// <summary>
        /// Chargeamount
        /// </summary>
        [FieldName("chargeAmount")]
        public decimal TransactionAmount
        {
            get { return _transactionAmount; }
            set { _transactionAmount = value; }
        }

        /// <summary>
        /// Partialauth
        /// </summary>
        [FieldName("allowPartial")]
        public String AllowPartial { get; set; }

        /// <summary>
        /// Nullable so that a tax amount that was never given (null) can be told apart from an
        /// explicit zero tax.
        /// </summary>
        private decimal? _taxAmount;

        /// <summary>
        /// Taxamt
        /// </summary>
        [FieldName("taxAmount")]
        public decimal? TaxAmount
        {
            get { return _taxAmount; }
            set { _taxAmount = value; }
        }

        /// <summary>
        /// Customerponumb
        /// </summary>
        [FieldName("customerPONumber")]
        public String CustomerPONumber { get; set; }

        /// <summary>
        /// Customerpodate
        /// </summary>
        [FieldName("customerPODate")]
        public String CustomerPODate { get; set; }

        /// <summary>
        /// Customercode
        /// </summary>
        [FieldName("customerCode")]
        public String CustomerCode { get; set; }

        /// <summary>
        /// Hstamt
        /// </summary>
        [FieldName("hstAmount")]
        public decimal? HSTAmount { get; set; }

        /// <summary>
        /// Gstamt
        /// </summary>
        [FieldName("gstAmount")]
        public decimal? GSTAmount { get; set; }

        /// <summary>
        /// Pstamt
        /// </summary>
        [FieldName("pstAmount")]
        public decimal? PSTAmount { get; set; }

        /// <summary>
        /// Qstamt
        /// </summary>
        [FieldName("qstAmount")]
        public decimal? QSTAmount { get; set; }

        /// <summary>
        /// Tipamt
        /// </summary>
        [FieldName("tipAmount")]
        public decimal? TipAmount { get; set; }

        /// <summary>
        /// Registernumber
        /// </summary>
        [FieldName("registerNumber")]
        public String RegisterNumber { get; set; }

        private TransactionType _transactionType;
        private TransactionOptions _options;
        private PaymentDataSource _paymentDataSource;

        /// <summary>
        /// TransactionType: (Transaction, Void, Completion, Query, etc)
        /// </summary>
        [FieldName("transType")]
        public TransactionType TransactionType
        {
            get { return _transactionType; }
            set { _transactionType = value; }
        }

        /// <summary>
        /// Unlike the properties around it, this carries no FieldName key.
        /// </summary>
        public TransactionOptions Options
        {
            get { return _options; }
            set { _options = value; }
        }

        /// <summary>
        /// TransactionType: (Credit,EMV,Signature,QuickPay)
        /// </summary>
        [FieldName("cardSource")]
        public PaymentDataSource PaymentDataSource
        {
            get { return _paymentDataSource; }
            set { _paymentDataSource = value; }
        }

        /// <summary>
        /// Like the other nullable amounts, null means no cash-back value was given, which is
        /// distinct from 0.
        /// </summary>
        private decimal? _cashBackAmount;
        /// <summary>
        /// cashback
        /// </summary>
        [FieldName("cashBackAmount")]
        public decimal? CashBackAmount
        {
            get { return _cashBackAmount; }
            set { _cashBackAmount = value; }
        }

        private decimal? _binRate;

        /// <summary>
        /// binRate
        /// </summary>
        [FieldName("binRate")]
        public decimal? BinRate
        {
            get { return _binRate; }
            set { _binRate = value; }
        }

        /// <summary>
        /// DCCAmount, BinRate and UseDcc are stored separately, and nothing here derives one from
        /// another, so the caller must set each one that applies.
        /// </summary>
        private decimal? _dccAmount;

        /// <summary>
        /// dccAmount
        /// </summary>
        [FieldName("dccAmount")]
        public decimal? DCCAmount
        {
            get { return _dccAmount; }
            set { _dccAmount = value; }
        }

        /// <summary>
        /// A nullable decimal, while AllowPartial above is a string; the two are set and read
        /// independently, and this class does not keep them consistent.
        /// </summary>
        private decimal? _partialAmount;

        [FieldName("partialAmount")]
        public decimal? PartialAmount
        {
            get { return _partialAmount; }
            set { _partialAmount = value; }
        }

        [FieldName("cardType")]
        public String CardType { get; set; }

        private string _requestId;

        [FieldName("requestId")]
        public String RequestId
        {
            get { return _requestId; }
            set { _requestId = value; }
        }

        /// <summary>
        /// Starts as SaleMode, so a request built without setting the mode is in sale mode; the
        /// other enum-typed fields have no initializer.
        /// </summary>
        private TransactionMode _transMode = TransactionMode.SaleMode;
        [FieldName("transMode")]
        public TransactionMode TransactionMode
        {
            get { return _transMode; }
            set { _transMode = value; }
        }

        /// <summary>
        /// Data
        /// </summary>
        [FieldName("industryDataType")]
        public String IndustryDataType { get; set; }


        /// <summary>
        /// The lodging fields are all strings, including the dates, the duration and the room rate,
        /// so no date or number format is checked; whatever text the caller sets is what the
        /// request carries.
        /// </summary>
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
        /// Plain bools, so a request cannot say "not stated" here the way the nullable amounts can;
        /// an unset flag reads as false.
        /// </summary>
        [FieldName("useDcc")]
        public bool UseDcc { get; set; }

        /// <summary>
        /// Because the default is false, an inquiry-only DCC request must set this explicitly.
        /// </summary>
        [FieldName("dCCInquiryOnly")]
        public bool DCCInquiryOnly { get; set; }

        /// <summary>
        /// FirstSixDigits
        /// </summary>
        [FieldName("firstSixDigits")]
        public string FirstSixDigits { get; set; }
        /// <summary>
        /// ClientApplication
        /// </summary>
        [FieldName("clientApplication")]
        public string ClientApplication { get; set; }
        /// <summary>
        /// ClientApplicationVersion
        /// </summary>
        [FieldName("clientApplicationVersion")]
        public string ClientApplicationVersion { get; set; }

        /// <summary>
        /// ClientEnvironment
        /// </summary>
        [FieldName("clientEnvironment")]
        public string ClientEnvironment { get; set; }
        

        /// <summary>
        /// ForeignAmt
        /// </summary>
        [FieldName("foreignAmt")]
        public string ForeignAmt { get; set; }

        /// <summary>
        /// ExchangeRate
        /// </summary>
        [FieldName("exchangeRate")]
        public string ExchangeRate { get; set; }

        /// <summary>
        /// ForeignCurrency
        /// </summary>
        [FieldName("foreignCurrency")]
        public string ForeignCurrency { get; set; }

        /// <summary>
        /// ForeignCurrencyAlpha
        /// </summary>
        [FieldName("foreignCurrencyAlpha")]
        public string ForeignCurrencyAlpha { get; set; }
        /// <summary>
        /// Margin
        /// </summary>
        [FieldName("margin")]
        public string Margin { get; set; }
        /// <summary>
        /// CurrencyIndicator
        /// </summary>
        [FieldName("currencyIndicator")]
        public string CurrencyIndicator { get; set; }
        /// <summary>
        /// BinCurrencyCode
        /// </summary>
        [FieldName("binCurrencyCode")]
        public string BinCurrencyCode { get; set; }

        /// <summary>
        /// EntryMode
        /// </summary>
        [FieldName("entryMode")]
        public string EntryMode { get; set; }

        /// <summary>
        /// MaskedCardNumber
        /// </summary>
        [FieldName("maskedCardNumber")]
        public string MaskedCardNumber { get; set; }

        /// <summary>
        /// NameOnCard
        /// </summary>
        [FieldName("nameOnCard")]
        public string NameOnCard { get; set; }

        /// <summary>
        /// FirstName
        /// </summary>
        [FieldName("firstName")]
        public string FirstName { get; set; }

        /// <summary>
        /// LastName
        /// </summary>
        [FieldName("lastName")]
        public string LastName { get; set; }

        /// <summary>
        /// Street1
        /// </summary>
        [FieldName("street1")]
        public string Street1 { get; set; }

        /// <summary>
        /// Street2
        /// </summary>
        [FieldName("street2")]
        public string Street2 { get; set; }

        /// <summary>
        /// City
        /// </summary>
        [FieldName("city")]
        public string City { get; set; }

        /// <summary>
        /// State
        /// </summary>
        [FieldName("state")]
        public string State { get; set; }

        /// <summary>
        /// PostalCode
        /// </summary>
        [FieldName("postalCode")]
        public string PostalCode { get; set; }

        /// <summary>
        /// enableAVS
        /// </summary>
        [FieldName("enableAVS")]
        public string EnableAVS { get; set; }

        /// <summary>
        /// CreateTokenOnly
        /// </summary>
        [FieldName("createTokenOnly")]
        public bool CreateTokenOnly { get; set; }


        /// <summary>
        /// TokenType
        /// </summary>
        [FieldName("tokenType")]
        public string TokenType { get; set; }

        /// <summary>
        /// The FieldName key reads "orginalAmount" rather than matching the property name, so
        /// anything that looks this value up by key must use the key exactly as written.
        /// </summary>
        [FieldName("orginalAmount")]
        public string OriginalAmount { get; set; }

        /// <summary>
        /// Kept as a string like the date fields, so its format is whatever the caller supplies.
        /// </summary>
        [FieldName("transactionTime")]
        public string TransactionTime { get; set; }

        /// <summary>
        /// CardNumber
        /// </summary>
        [FieldName("cardNumber")]
        public string CardNumber { get; set; }

        /// <summary>
        /// ExpiryDate
        /// </summary>
        [FieldName("expiryDate")]
        public string ExpiryDate { get; set; }
        /// <summary>
        /// CvNumber
        /// </summary>
        [FieldName("cvNumber")]
        public string CvNumber { get; set; }
        /// <summary>
        /// ChipData
        /// </summary>
        [FieldName("chipData")]
        public string ChipData { get; set; }
        /// <summary>
        /// SigData
        /// </summary>
        [FieldName("sigData")]
        public string SigData { get; set; }

        /// <summary>
        /// IsRefund
        /// </summary>
        [FieldName("isRefund")]
        public bool IsRefund { get; set; }

        /// <summary>
        /// ForceOffline
        /// </summary>
        [FieldName("forceOffline")]
        public bool ForceOffline { get; set; }

        /// <summary>
        /// UpdateToken
        /// </summary>
        [FieldName("updateToken")]
        public bool UpdateToken { get; set; }

        /// <summary>
        /// VerbalAuthCode
        /// </summary>
        [FieldName("verbalAuthCode")]
        public string VerbalAuthCode { get; set; }

        /// <summary>
        /// QuickServeFloorLimit controls how a QuickServe transaction is processed (manual vs dev read card service)
        /// </summary>
        [FieldName("floorLimit")]
        public decimal? FloorLimit { get; set; }

        /// <summary>
        /// Offline
        /// </summary>
        [FieldName("offline")]
        public bool Offline { get; set; }

        /// <summary>
        /// GetSignature
        /// </summary>
        [FieldName("getSignature")]
        public bool GetSignature { get; set; }

        /// <summary>
        /// ForceDeviceUpdate
        /// </summary>
        [FieldName("forceDeviceUpdate")]
        public bool ForceDeviceUpdate { get; set; }

        /// <summary>
        /// CardRead
        /// </summary>
        [FieldName("cardRead")]
        public bool CardRead { get; set; }

        /// <summary>
        /// Abort
        /// </summary>
        [FieldName("abort")]
        public bool Abort { get; set; }

        /// <summary>
        /// TokenDynExp
        /// </summary>
        [FieldName("tokenDynExp")]

        public bool TokenDynExp { get; set; }

        /// <summary>
        /// Separate from FloorLimit above, despite that property's summary: the two have different
        /// FieldName keys, and setting one leaves the other unchanged.
        /// </summary>
        [FieldName("quickServeFloorLimit")]
        public decimal? QuickServeFloorLimit { get; set; }

        /// <summary>
        /// Items
        /// </summary>
        public Item[] Items
        {
            // Rebuilds the array from SerialItems on every read, so each access pays for a
            // deserialization; read it once and keep the result rather than reading it in a loop.
            get
            {
                return Serialize.Deserialize<Item[]>(SerialItems, false);
            }
            // Only the serialized string is stored, so edits to elements of an array read earlier
            // are not kept until the array is assigned back through this setter.
            set
            {
                SerialItems = Serialize.SerializeForTransportOrStorage(value);
            }
        }
        /// <summary>
        /// This string is the real storage behind Items and is the member that carries the
        /// FieldName key. Setting it directly replaces the items, and it must hold text the Items
        /// getter can deserialize.
        /// </summary>
        [FieldName("serialItems")]
        public string SerialItems { get; set; }

        [FieldName("isToken")]
        public bool IsToken { get; set; }
        [FieldName("roomNumber")]
        public string RoomNumber { get; set; }

        /// <summary>
        /// The property name starts in lower case; the FieldName key matches it exactly.
        /// </summary>
        [FieldName("authAndCaptureOnly")]
        public bool authAndCaptureOnly { get; set; }

        [FieldName("sigCaptured")]
        public bool SigCaptured { get; set; }
    }
}
