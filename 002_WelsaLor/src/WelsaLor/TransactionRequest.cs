using System;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Freeway.Clients;
using Freeway.Clients.SoapWebReference;
using WelsaLor.Utilities;
using WelsaLor.Meta;

namespace WelsaLor
{
    [Serializable]

    [MessageStructure("POITRANS_REQ")]
    public class TransactionRequest : RequestBase, IFreewayCredentials
    {
        private string _storeId;
        private string _terminalId;

        private string _customerId;
        private string _clerkId;
        private string _merchantReferenceCode;
        private string _checkNumber;
        private string _posSequenceNumber;
        private string _checkDate;
        private string _paymentDate;
        private Decimal _transactionAmount;
        private string _currency;
        private decimal? _taxAmount;
        private decimal? _cashBackAmount;
        private decimal? _binRate;
        private decimal? _partialAmount;

        private TransactionType _transactionType;
        private TransactionOptions _options;
        private PaymentDataSource _paymentDataSource;
        private string _requestId;
        /// <summary>
        /// Kept out of XML serialization; this flag travels only with the object in memory.
        /// </summary>
        [XmlIgnore]
        public bool V1CompatFlag = false;
        /// <summary>
        /// Kept out of XML serialization; null unless the caller sets it.
        /// </summary>
        [XmlIgnore]
        public DccInfo DccOptions = null;

        /// <summary>
        /// While sending an TC Upload to replace an existing auth, the Susanna ID of the old transaction can be
        /// transferred in this field so that UpdateReq can be called to log the swap
        /// </summary>
        [XmlIgnore]
        public string SafRequestId;

        /// <summary>
        /// Fixed for this type; every TransactionRequest reports itself as a Transaction request.
        /// </summary>
        public override RequestType RequestType
        {
            get { return RequestType.Transaction; }
        }

        [FieldName("isDccOnDeviceRequest")]
        public bool IsDccOnDeviceRequest
        {
            get;
            set;
        }

        [FieldName("clientId")]
        public string ClientId
        {
            get;
            set;
        }

        [FieldName("storeId")]
        public string StoreId { get { return _storeId; } set { _storeId = value; } }



        [FieldName("terminalId")]
        public string TerminalId { get { return _terminalId; } set { _terminalId = value; } }

        /// <summary>
        /// Carries no serialization condition, so it is written whenever the serializer writes
        /// plain string fields.
        /// </summary>
        [FieldName("esKey")]
        public string EsKey { get; set ; }

        /// <summary>
        /// The Id of the customer associated with the transaction in the store / concept
        /// </summary>
        [FieldName("customerId")]
        public string CustomerId { get { return _customerId; } set { _customerId = value; } }

        /// <summary>
        /// The Id of the associate making of the request (the cashier on a Point of Sale system)
        /// </summary>
        [FieldName("clerkId")]
        public string ClerkId { get { return _clerkId; } set { _clerkId = value; } }

        [FieldName("merchantReferenceCode")]
        public string MerchantReferenceCode { get { return _merchantReferenceCode; } set { _merchantReferenceCode = value; } }

        /// <summary>
        /// InvoiceNumber is stored in _checkNumber, a separate field from the CheckNumber property,
        /// and is written as invoiceNumber.
        /// </summary>
        [FieldName("invoiceNumber")]
        public string InvoiceNumber { get { return _checkNumber; } set { _checkNumber = value; } }

        [FieldName("posSequenceNumber")]
        public string PosSequenceNumber { get { return _posSequenceNumber; } set { _posSequenceNumber = value; } }

        /// <summary>
        /// InvoiceDate is stored in _checkDate and is written as invoiceDateTime.
        /// </summary>
        [FieldName("invoiceDateTime")]
        public string InvoiceDate { get { return _checkDate; } set { _checkDate = value; } }

        [FieldName("paymentDate")]
        public string PaymentDate { get { return _paymentDate; } set { _paymentDate = value; } }

        /// <summary>
        /// Not nullable, so a charge amount of zero cannot be told apart from an amount that was
        /// never set.
        /// </summary>
        [FieldName("chargeAmount")]
        public Decimal TransactionAmount { get { return _transactionAmount; } set { _transactionAmount = value; } }



        [FieldName("currency")]
        public string Currency { get { return _currency; } set { _currency = value; } }

        [FieldName("allowPartial")]
        public string AllowPartial { get; set; }

        [FieldName("taxAmount")]
        public decimal? TaxAmount { get { return this._taxAmount; } set { this._taxAmount = value; } }

        /// <summary>
        /// The order number on the invoice, used for B2B transactions
        /// </summary>
        [FieldName("customerPONumber")]
        public string CustomerPONumber { get; set; }

        /// <summary>
        /// The order date on the invoice, used for B2B transactions
        /// </summary>
        [FieldName("customerPODate")]
        public string CustomerPODate { get; set; }

        /// <summary>
        /// The customer code on the invoice, used for B2B transactions
        /// </summary>
        [FieldName("customerCode")]
        public string CustomerCode { get; set; }

        /// <summary>
        /// The HST amount on the invoice, used for B2B transactions
        /// </summary>
        [FieldName("hstAmount")]
        public decimal? HSTAmount { get; set; }

        /// <summary>
        /// The GST amount on the invoice, used for B2B transactions
        /// </summary>
        [FieldName("gstAmount")]
        public decimal? GSTAmount { get; set; }

        /// <summary>
        /// The PST amount on the invoice, used for B2B transactions
        /// </summary>
        [FieldName("pstAmount")]
        public decimal? PSTAmount { get; set; }

        /// <summary>
        /// The QST amount on the invoice, used for B2B transactions
        /// </summary>
        [FieldName("qstAmount")]
        public decimal? QSTAmount { get; set; }

        /// <summary>
        /// The amount in the tip line, if any
        /// </summary>
        [FieldName("tipAmount")]
        public decimal? TipAmount { get; set; }

        /// <summary>
        /// The number of the register at the point of sale (often will be the same as terminalId)
        /// </summary>
        [FieldName("registerNumber")]
        public string RegisterNumber { get; set; }

        /// <summary>
        /// True if this transaction will be recurring (have more than one charge) not currently used
        /// </summary>
        [FieldName("recurring")]
        public bool? Recurring { get; set; }
        /// <summary>
        /// Only an unset value is left out, so false is still written and can be told apart from
        /// not set.
        /// </summary>
        public bool ShouldSerializeRecurring()
        {
            return Recurring.HasValue;
        }

        /// <summary>
        /// The type of commerce being performed
        /// </summary>
        [FieldName("commerceIndicator")]
        public CommerceType CommerceIndicator { get; set; }
        /// <summary>
        /// CommerceType.None is not written, so a missing commerceIndicator stands for None.
        /// </summary>
        public bool ShouldSerializeCommerceIndicator()
        {
            return CommerceIndicator != CommerceType.unspecified;
        }

        [FieldName("installmentCount")]
        public int? InstallmentCount { get; set; }
        /// <summary>
        /// Only an unset count is left out; zero is still written.
        /// </summary>
        public bool ShouldSerializeInstallmentCount()
        {
            return InstallmentCount.HasValue;
        }

        [FieldName("installmentNumber")]
        public int? InstallmentNumber { get; set; }
        /// <summary>
        /// Only an unset number is left out; zero is still written.
        /// </summary>
        public bool ShouldSerializeInstallmentNumber()
        {
            return InstallmentNumber.HasValue;
        }



        [FieldName("transType")]
        public TransactionType TransactionType { get { return this._transactionType; } set { this._transactionType = value; } }

        /// <summary>
        /// Options carries no FieldName attribute, unlike the fields around it.
        /// </summary>
        public TransactionOptions Options { get { return this._options; } set { this._options = value; } }

        [FieldName("cardSource")]
        public PaymentDataSource PaymentDataSource { get { return this._paymentDataSource; } set { this._paymentDataSource = value; } }

        [FieldName("cashBackAmount")]
        public decimal? CashBackAmount { get { return this._cashBackAmount; } set { this._cashBackAmount = value; } }
        /// <summary>
        /// Only null is left out; zero cash back is still written as an amount.
        /// </summary>
        public bool ShouldSerializeCashBackAmount()
        {
            return this._cashBackAmount != null;
        }
        [FieldName("promptForCashback")]
        public bool PromptForCashback { get; set; }

        [FieldName("binRate")]
        public decimal? BinRate { get { return this._binRate; } set { this._binRate = value; } }
        /// <summary>
        /// Use of this property from other code is a compile error, XmlIgnore keeps it out of XML,
        /// the getter always returns null and the setter discards the value.
        /// </summary>
        [Obsolete("DO NOT USE", true)]
        [XmlIgnore]
        [FieldName("dccAmount")]
        public decimal? DCCAmount { get { return null; } set { } }



        [FieldName("partialAmount")]
        public decimal? PartialAmount { get { return _partialAmount; } set { _partialAmount = value; } }

        /// <summary>
        /// If known, the brand of payment method (VISA, MASTERCARD, AMERICANEXPRESS, DISCOVER)
        /// </summary>
        [FieldName("cardType")]
        public string CardType { get; set; }

        [FieldName("requestId")]
        public string RequestId
        {
            get
            {
                return _requestId;
            }
            set { _requestId = value; }
        }

        [FieldName("transMode")]
        public TransactionMode TransactionMode
        {
            get { return _transMode; }
            set { _transMode = value; }
        }

        /// <summary>
        /// The default is SaleMode, so a request built without setting TransactionMode goes out as
        /// a sale.
        /// </summary>
        private TransactionMode _transMode = TransactionMode.SaleMode;

        [FieldName("industryDataType")]
        public string IndustryDataType { get; set; }

        [FieldName("renterName")]
        public string RenterName { get; set; }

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

        [FieldName("roomTax")]
        public string RoomTax { get; set; }

        /// <summary>
        /// Set this to true to prompt the customer for DCC when applicable
        /// </summary>
        [FieldName("useDcc")]
        [DefaultValue(false)]
        public bool PromptForDcc { get; set; }

        /// <summary>
        /// Set to True, if the request should be switched to SAF means mark SAF type as Return.
        /// Default is False as it will used only under duress mode.
        /// </summary>
        [FieldName("disableSAF")]
        [DefaultValue(false)]
        public bool DisableSAF { get; set; }


        /// <summary>
        /// Set this to true to just perform a BIN check without executing a sale, otherwise a sale will be performed
        /// </summary>
        [FieldName("dCCInquiryOnly")]
        public bool DCCInquiryOnly { get; set; }

        /// <summary>
        /// The first six digits of the 
        /// cardNumber
        /// </summary>
        [FieldName("firstSixDigits")]
        public string FirstSixDigits { get; set; }

        /// <summary>
        /// The name of the application sending this transaction request
        /// </summary>
        [FieldName("clientApplication")]
        public string ClientApplication { get; set; }

        /// <summary>
        /// The version of the application sending this transaction request
        /// </summary>
        [FieldName("clientApplicationVersion")]
        public string ClientApplicationVersion { get; set; }

        /// <summary>
        /// The name of the environment (i.e. live vs sandbox) of the application sending this transaction request
        /// </summary>
        [FieldName("clientEnvironment")]
        public string ClientEnvironment { get; set; }

        /// <summary>
        /// The version of the application environment (i.e. live vs sandbox) of the application sending this transaction request
        /// </summary>
        [FieldName("clientVersion")]
        public string ClientVersion { get; set; }

        /// <summary>
        /// A scaled integer string indicating the Foreign Amount.  Normally provided on a loop back
        /// </summary>
        [FieldName("foreignAmt")]
        public string ForeignAmt { get; set; }

        /// <summary>
        /// A string scaled to a bin-specific rate field (e.g. 3 digits probably) representing the exchange
        /// rate between the local currency of the merchant and the foreign currency selected.
        /// </summary>
        [FieldName("exchangeRate")]
        public string ExchangeRate
        {
            get;
            set;
        }

        /// <summary>
        /// The Currency code (ISO Numeric 3-character).
        /// </summary>
        [FieldName("foreignCurrency")]
        public string ForeignCurrency { get; set; }

        /// <summary>
        /// The Currency Alpha Code (ISO 3-Character)
        /// </summary>
        [FieldName("foreignCurrencyAlpha")]
        public string ForeignCurrencyAlpha { get; set; }

        /// <summary>
        /// A String Scaled representing the BIN-adjustment in rate being applied to the transaction
        /// </summary>
        [FieldName("margin")]
        public string Margin { get; set; }

        /// <summary>
        /// The Type of Margin being applied.
        /// </summary>
        [FieldName("marginType")]
        public string MarginType { get; set; }

        /// <summary>
        /// The length of time in seconds (usu 15 * 60 = 900) that the rate is
        /// guaranteed for.
        /// </summary>
        [FieldName("rateLifeTime")]
        public string RateLifeTime { get; set; }

        /// <summary>
        /// The Source of the rates in the Lookup.
        /// </summary>
        [FieldName("rateSource")]
        public string RateSource { get; set; }

        /// <summary>
        /// Number of Scaled digits in the Foreign Currency.
        /// </summary>
        [FieldName("foreignCurrencyScale")]
        public string ForeignCurrencyScale { get; set; }

        [FieldName("dccHostData")]
        public string DccHostData { get; set; }

        [FieldName("currencyIndicator")]
        public string CurrencyIndicator { get; set; }

        [FieldName("binCurrencyCode")]
        public string BinCurrencyCode { get; set; }

        [FieldName("entryMode")]
        public string EntryMode { get; set; }
        /// <summary>
        /// An empty string is treated like null here, so the empty EntryMode that ForceManual =
        /// false leaves behind is not written.
        /// </summary>
        public bool ShouldSerializeEntryMode()
        {
            return !String.IsNullOrEmpty(EntryMode);
        }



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

        [FieldName("phoneNumber")]
        public string PhoneNumber { get; set; }

        [FieldName("driversLicenseNumber")]
        public string DriversLicenseNumber { get; set; }

        [FieldName("driversLicenseIssuer")]
        public string DriversLicenseIssuer { get; set; }

        [FieldName("enableAVS")]
        public string EnableAVS { get; set; }

        [FieldName("createTokenOnly")]
        public bool CreateTokenOnly { get; set; }

        [FieldName("tokenType")]
        public string TokenType { get; set; }

        /// <summary>
        /// The field name is spelled orginalAmount, and that spelling is what is written.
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

        /// <summary>
        /// True if this transaction is to be a refund
        /// </summary>
        [FieldName("isRefund")]
        public bool IsRefund { get; set; }

        /// <summary>
        /// Set this to 'true' if a forced offline transaction is required
        /// under emertency situations
        /// </summary>
        [FieldName("forceOffline")]
        public bool ForceOffline { get; set; }

        /// <summary>
        /// Obsolete; has no effect on requests.  Card token requests now will always update the existing record
        /// (as opposed to creating a duplicate, as was the behavior when this flag was false and a different card
        /// token request specifically specified the existing token.
        /// </summary>
        [FieldName("updateToken")]
        [Obsolete]
        public bool UpdateToken { get; set; }

        /// <summary>
        /// VerbalauthCode is new code added on ContactEMV and ContactlessEMV services.
        /// A verbal authorization is a mechanism for securing a guaranteed fund when a merchant cannot submit a transaction for authorization electronically1.
        /// </summary>
        [FieldName("verbalAuthCode")]
        public string VerbalAuthCode { get; set; }

        
        /// <summary>
        /// FloorLimit is new code added on ContactEMV and ContactlessEMV services.FloorLimit will be override the FloorLimit which is on DB.
        /// The floor limit is the maximum amount a merchant can accept for a transaction without obtaining authorization. 
        /// Floor limits are determined by the merchant card provider, processor, or acquirer based on the merchant’s business sector, risk history, experience/training, and fraud experience
        /// </summary>
        [FieldName("floorLimit")]
        public Decimal? FloorLimit { get; set; }
        /// <summary>
        /// Indication that this request should be considered an offline transaction
        /// Note: This flag is only temporarily published and will be replaced with methods query the host for specific
        /// userId permission to executed a forced offline transaction
        /// </summary>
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

        /// <summary>
        /// 2nd Stage Dynamic Track 2 
        /// </summary>
        [FieldName("tokenDynExp")]
        public bool? TokenDynExp { get; set; }

        /// <summary>
        /// quickServeFloorLimit is new cod added on ContactEMV and ContactlessEMV services.
        /// QuickServeFloorLimit will specify what the QuickServ FloorLimit is for a terminal. A value of ‘0’ (zero) will result in no QuickServ (ContactlessFloorLimit) being used.
        /// </summary>
        [FieldName("quickServeFloorLimit")]
        public decimal? QuickServeFloorLimit { get; set; }

        public Item[] Items
        {
            // Items has no backing field: every get deserializes a fresh array from SerialItems,
            // so changing an element of the returned array is lost unless the whole array is
            // assigned back.
            get { return Serialize.Deserialize<Item[]>(SerialItems, false); }

            // The setter replaces SerialItems with the serialized form of the value, so
            // SerialItems is the only place the items are kept and the only item field that
            // carries a FieldName.
            set { SerialItems = Serialize.SerializeForTransportOrStorage(value); }
        }

        [FieldName("serialItems")]
        public string SerialItems { get; set; }

        [FieldName("isToken")]
        public bool IsToken { get; set; }

        [FieldName("forcedKeyed")]
        public bool ForcedKeyed { get; set; }

        [FieldName("declineReplayCount")]
        public int? DeclineReplayCount { get; set; }

        /// <summary>
        /// In some transaction scenarios, a pre-filled PaymentKey can be provided to edit a pre-existing
        /// payment by completing the checkout session.
        /// Note that for an update payment transaction, the MerchantReference code is mandatory, and the other
        /// payment data will be completely overwritten based on the data in this transaction (ie, any optional
        /// fields not explicitly sent in this transaction will be nulled out in the payment before being updated)
        /// </summary>
        [FieldName("paymentKey")]
        public string PaymentKey { get; set; }

        [FieldName("originalSubmitDate")]
        public string OriginalSubmitDate { get; set; }

        /// <summary>
        /// KeepOriginalAuth carries no FieldName attribute, unlike the other request fields.
        /// </summary>
        public bool KeepOriginalAuth { get; set; }

        [FieldName("signatureFormat")]
        public SignatureFormatType SignatureFormat { get; set; }
        /// <summary>
        /// Bmp is the one format that is not written, so a receiver has to treat a missing
        /// signatureFormat as Bmp.
        /// </summary>
        public bool ShouldSerializeSignatureFormat()
        {
            return SignatureFormat != SignatureFormatType.unspecified;
        }

        /// <summary>
        /// Nested structure: the template is written as a child element named
        /// FreewayRequestTemplate in its own XML namespace instead of as a flat field.
        /// </summary>
        [FieldName("template", NestedStructure = true)]
        [XmlElement("FreewayRequestTemplate", Namespace = "http://freeway.pellaren.com/")]
        public RequestMessage FreewayRequestTemplate { get; set; }

        [FieldName("cardPassword")]
        public string CardPassword { get; set; }

        [FieldName("paymentMethod")]
        public string PaymentMethod { get; set; }

        /// <summary>
        /// Set to 'True' to indicate returning the device details along with
        /// approval.
        /// </summary>
        [FieldName("supportDeviceInfo")]
        public bool SupportDeviceInfo { get; set; }
        /// <summary>
        /// Only true is written; false and an unset value produce the same output.
        /// </summary>
        public bool ShouldSerializeSupportDeviceInfo()
        {
            return SupportDeviceInfo;
        }

        /// <summary>
        /// Set to 'True' to indicate return the device reset status along with
        /// the deivce information
        /// </summary>
        [FieldName("supportDeviceReset")]
        public bool SupportDeviceReset { get; set; }
        /// <summary>
        /// Only true is written; false and an unset value produce the same output.
        /// </summary>
        public bool ShouldSerializeSupportDeviceReset()
        {
            return SupportDeviceReset;
        }

        [FieldName("forceManual")]
        [Obsolete("Replaced by EntryMode")]
        public bool ForceManual
        {
            // ForceManual is derived from EntryMode and reads true only when EntryMode is exactly
            // "keyed"; any other entry mode reads as false.
            get { return EntryMode == "keyed"; }
            // Setting ForceManual to false clears EntryMode to an empty string, overwriting
            // whatever entry mode was there before, not only "keyed".
            set { EntryMode = value ? "keyed" : string.Empty; }
        }
        /// <summary>
        /// ForceManual is written only while EntryMode is "keyed", so a keyed request carries both
        /// the forceManual and entryMode fields.
        /// </summary>
        [Obsolete]
        public bool ShouldSerializeForceManual()
        {
            return ForceManual;
        }

        [FieldName("checkBankTransitNumber")]
        public string CheckBankTransitNumber { get; set; }
        
        [FieldName("checkAccountNumber")]
        public string CheckAccountNumber { get; set; }
        [FieldName("checkNumber")]
        public string CheckNumber { get; set; }
        [FieldName("checkMicr")]
        public string CheckMicr { get; set; }

        [FieldName("checkType")]
        public CheckType CheckType { get; set; }
        /// <summary>
        /// Personal is the one check type that is not written, so a missing checkType stands for
        /// Personal.
        /// </summary>
        public bool ShouldSerializeCheckType()
        {
            return this.CheckType != CheckType.Personal;
        }

        [FieldName("checkReaderStatus")]
        public string CheckReaderStatus { get; set; }

        [FieldName("checkAch")]
        public bool? CheckAch { get; set; }
        /// <summary>
        /// Only an unset value is left out; an explicit false is still written.
        /// </summary>
        public bool ShouldSerializeCheckAch()
        {
            return CheckAch.HasValue;
        }

        [FieldName("issuerCode")]
        public string IssuerCode { get; set; }

        [FieldName("businessDate")]
        public string BusinessDate { get; set; }

        [FieldName("autoVoidChain")]
        public bool AutoVoidChain { get; set; }

        /// <summary>
        /// MemberwiseClone copies fields one by one, so reference-type members such as Options,
        /// DccOptions and FreewayRequestTemplate are shared with the copy; the items string is
        /// shared too, but because Items is rebuilt on each get the copy cannot change the
        /// original's items.
        /// </summary>
        public TransactionRequest ShallowCopy()
        {
            return (TransactionRequest) this.MemberwiseClone();
        }

        [FieldName("sellingSystemName")]
        public string SellingSystemName { get; set; }

        [FieldName("sellingSystemVersion")]
        public string SellingSystemVersion { get; set; }

        [FieldName("sellingSystemMiddlewareName")]
        public string SellingSystemMiddlewareName { get; set; }

        /// <summary>
        /// The field name has a trailing space inside the quotes, and that space is part of the
        /// name as written.
        /// </summary>
        [FieldName("sellingSystemMiddlewareVersion ")]
        public string SellingSystemMiddlewareVersion { get; set; }

        /// <summary>
        /// Indicator identifying whether or not the tip amounts are percentage based. If blank or false
        /// it is dollar based.
        /// </summary>
        [FieldName("percentTip")]
        public bool? PercentTip { get; set; }
        /// <summary>
        /// An unset value is left out, so a receiver sees no percentTip field, which the summary
        /// above treats as dollar based, the same as false.
        /// </summary>
        public bool ShouldSerializePercentTip()
        {
            return PercentTip.HasValue;
        }

        /// <summary>
        /// Flag indicating whether or not the payment service should prompt the customer for a tip amount
        /// </summary>
        [FieldName("promptForTip")]
        public bool? PromptForTip { get; set; }
        /// <summary>
        /// Only an unset value is left out; an explicit false is still written.
        /// </summary>
        public bool ShouldSerializePromptForTip()
        {
            return PromptForTip.HasValue;
        }

        /// <summary>
        /// A pipe (|) delimited string of predefined amounts for the customer to choose from to select the tip amount
        /// (Zero indicates 'no-thanks')
        /// </summary>
        [FieldName("tipPrompts")]
        public string TipPrompts { get; set; }

        /// <summary>
        /// Flag indicating whether or not the payment service should prompt the customer for a donation amount
        /// </summary>
        [FieldName("disableDonation")]
        public bool? DisableDonation { get; set; }
        /// <summary>
        /// Only an unset value is left out; an explicit false is still written.
        /// </summary>
        public bool ShouldSerializeDisableDonation()
        {
            return DisableDonation.HasValue;
        }

        /// <summary>
        /// The predefined amount for the customer to choose from to select the donation amount
        /// </summary>
        [FieldName("donationAmount")]
        public decimal? DonationAmount { get; set; }
        /// <summary>
        /// Only an unset value is left out; a donation of zero is still written.
        /// </summary>
        public bool ShouldSerializeDonationAmount()
        {
            return DonationAmount.HasValue;
        }

        /// <summary>
        /// The partner giving back the donation charity agency
        /// </summary>
        [FieldName("donationProvider")]
        public string DonationProvider { get; set; }
        /// <summary>
        /// Here only null is left out; an empty string is still written as an empty
        /// donationProvider field.
        /// </summary>
        public bool ShouldSerializeDonationProvider()
        {
            return DonationProvider != null;
        }

        /// <summary>
        /// Merchant code provided by the partner for the charity agency
        /// </summary>
        [FieldName("donationCharityMerchantNumber")]
        public string DonationCharityMerchantNumber { get; set; }
        /// <summary>
        /// Only null is left out; an empty string is still written.
        /// </summary>
        public bool ShouldSerializeDonationCharityMerchantNumber()
        {
            return DonationCharityMerchantNumber != null;
        }

        /// <summary>
        /// Donation prompt method. For DynamicTouch, it is either "KeyPad / 'Clickable'"
        /// </summary> 
        [FieldName("donationPromptMethod")]
        public string DonationPromptMethod { get; set; }
        /// <summary>
        /// Only null is left out; an empty string is still written.
        /// </summary>
        public bool ShouldSerializeDonationPromptMethod()
        {
            return this.DonationPromptMethod != null;
        }
    }
}
