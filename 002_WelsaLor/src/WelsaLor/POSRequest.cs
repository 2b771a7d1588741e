/*
 * Holds one point-of-sale payment request as a flat set of named fields, tagged for the "POS_REQ"
 * message structure and for XML serialization. Most members are plain values. Paired
 * ShouldSerialize methods make XmlSerializer leave out optional numbers, flags and enums when they
 * are null, false or unspecified. A few members are computed: DisableSAF reads and writes SafMode,
 * LevelThreeItems is a string view over Items, and MaskedLastFour and IsFreewayRequest are derived
 * from card fields. XmlIgnore members such as the PIN data, Offline and ClientVersion live only in
 * memory and never reach XML output.
 */
using System;
using System.Linq;
using WelsaLor.Utilities;
using WelsaLor.Diagnostics;
using WelsaLor.Meta;
using System.Xml.Serialization;
using System.ComponentModel;
using Freeway.Clients.SoapWebReference;

namespace WelsaLor
{
    #region POSRequest
    [Serializable]
    [MessageStructure("POS_REQ")]
    public class POSRequest : POSMessageBase, ReceiptData.IReceiptFormatParams, IFreewayCredentials
    {
        /// <summary>
        /// Nullable so that an absent GUID can be told apart from Guid.Empty; together with
        /// ShouldSerializeRequestGuid, an unset value writes no element at all.
        /// </summary>
        [FieldName("requestGuid")]
        public Guid? RequestGuid { get; set; }

		/// <summary>
		/// XmlSerializer finds ShouldSerialize{Property} methods by name, so this helper must keep
		/// its exact name and stay public; EditorBrowsable(Never) only hides it from IntelliSense.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool ShouldSerializeRequestGuid() { return RequestGuid.HasValue; }

        /// <summary>
        /// Retrieved from XML fragment
        /// </summary>
        [FieldName("requestType")]
        [Category("\t1-Required")]
        public POSRequestType RequestType { get; set; }

        public string InternalRequestType { get; set; } // Soap requests may use some of the same strings as POSRequestType, but are treated by Freeway in a special way.


        [FieldName("cardNumber")]
        [Category("\t2-Common")]
        public string CardNumber { get; set; }

        [FieldName("expiryDate")]
        [Category("\t2-Common")]
        public string ExpiryDate { get; set; }

        [FieldName("cvNumber")]
        public string CvNumber { get; set; }
        // Whenever serializing, Freeway expects this key, but will also accept 'cardCode'. Do NOT serialize to 'cardCode' because that will 
        // cause certain network failures. 
        
        [FieldName("cardType")]
        [Category("\t2-Common")]
        public string CardType { get; set; }

        [FieldName("tokenType")]
        [Category("\t2-Common")]
        public string TokenType { get; set; }

        /// <summary>
        /// Written only through ShouldSerializeChargeAmount, so a charge of 0 still produces an
        /// element holding 0, while null produces none.
        /// </summary>
        [FieldName("chargeAmount")]
        [Category("\t1-Required")]
        public decimal? ChargeAmount { get; set; }

        [FieldName("currency")]
        public string Currency { get; set; }

        [FieldName("VerbalAuthCode")]
        public string VerbalAuthCode { get; set; }

        [FieldName("taxAmount")]
        [Category("\t2-Common")]
        public decimal? TaxAmount { get; set; }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeTaxAmount() { return TaxAmount.HasValue; }

        [FieldName("customerPONumber")]
        public string CustomerPONumber { get; set; }

        [FieldName("customerPODate")]
        public string CustomerPODate { get; set; }

        [FieldName("customerCode")]
        public string CustomerCode { get; set; }

        /// <summary>
        /// The HST, GST and PST amounts carry both DefaultValue(null) and a ShouldSerialize method,
        /// and both agree on dropping the element when the amount is null.
        /// </summary>
        [FieldName("hstAmount")]
        [DefaultValue(null)]
        public decimal? HSTAmount { get; set; }

        [FieldName("gstAmount")]
        [DefaultValue(null)]
        public decimal? GSTAmount { get; set; }

        [FieldName("pstAmount")]
        [DefaultValue(null)]
        public decimal? PSTAmount { get; set; }

        /// <summary>
        /// Unlike its three siblings, QSTAmount has no DefaultValue, but ShouldSerializeQSTAmount
        /// still drops it when it is null, so its output matches theirs.
        /// </summary>
        [FieldName("qstAmount")]
        public decimal? QSTAmount { get; set; }

        [FieldName("tipAmount")]
        [Category("\t2-Common")]
        public decimal? TipAmount { get; set; }
        /// <summary>
        /// This helper and the block below lack EditorBrowsable, so they show in IntelliSense, but
        /// serialization works the same as for the hidden helpers.
        /// </summary>
        public bool ShouldSerializeTipAmount() { return TipAmount.HasValue; }

        public bool ShouldSerializeHSTAmount() { return HSTAmount.HasValue; }
        public bool ShouldSerializeGSTAmount() { return GSTAmount.HasValue; }
        public bool ShouldSerializePSTAmount() { return PSTAmount.HasValue; }
        public bool ShouldSerializeQSTAmount() { return QSTAmount.HasValue; }
        public bool ShouldSerializeChargeAmount() { return ChargeAmount.HasValue; }

        [FieldName("allowPartial")]
        [Category("\t2-Common")]
        public string AllowPartial { get; set; }

        [FieldName("clientEnvironment")]
        public string ClientEnvironment { get; set; }

        /// <summary>
        /// This is a public field, not a property, and it has no XmlIgnore, so XmlSerializer still
        /// writes it; Browsable(false) only hides it from property grids. It is one of the five
        /// inputs to IsFreewayRequest.
        /// </summary>
        [Browsable(false)]
        public string Pos_track2;

        /// <summary>
        /// This field, and pinKSN and pinBlock below, are XmlIgnore public fields, so a round trip
        /// through XmlSerializer brings them back at their defaults (false or null).
        /// </summary>
        [XmlIgnore]
        public bool KeepOriginalAuth;

        [XmlIgnore]
        [Browsable(false)]
        public string pinKSN;

        [XmlIgnore]
        [Browsable(false)]
        public string pinBlock;

        /// <summary>
        /// Category names start with a tab and a number, so a property grid, which sorts categories
        /// by name, lists "1-Required" ahead of "2-Common" without showing the tab.
        /// </summary>
        [FieldName("storeId")]
        [Category("\t1-Required")]
        public string StoreId { get; set; }

        [FieldName("terminalId")]
        [Category("\t1-Required")]
        public string TerminalId { get; set; }

        [FieldName("workstationId")]
        [Category("\t2-Common")]
        public string WorkstationId { get; set; }

        [FieldName("transactionId")]
        [Browsable(false)]
        public string TransactionId { get; set; }

        /// <summary>
        /// Same nullable pattern as the tax amounts: ShouldSerializeFloorLimit writes floorLimit
        /// only when a limit is set, and 0 counts as set.
        /// </summary>
        [FieldName("floorLimit")]
        [Category("\t2-Common")]
        public decimal? FloorLimit { get; set; }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeFloorLimit() { return FloorLimit.HasValue; }

        [FieldName("pos_originalChipData")]
        public string Pos_originalChipData { get; set; }

		[FieldName("pos_chipData")]
        public string Pos_chipData { get; set; }

		[FieldName("pos_trackKsn")]
        public string Pos_trackKsn { get; set; }

		[FieldName("pos_track2e")]
        public string Pos_track2e { get; set; }

		[FieldName("pos_track2len")]
        public string Pos_track2len { get; set; }

		[FieldName("pos_msrType")]
        public string Pos_msrType { get; set; }

		[FieldName("pos_encMode")]
        public string Pos_encMode { get; set; }

		[FieldName("pos_entryMode")]
        public string Pos_entryMode { get; set; }

		[FieldName("pos_sequenceNumber")]
        public string Pos_sequenceNumber { get; set; }

		[FieldName("cardIssuer")]
        public string CardIssuer { get; set; }

		[FieldName("maskedCardNumber")]
        public string MaskedCardNumber { get; set; }

		[FieldName("merchantReferenceCode")]
        public string MerchantReferenceCode { get; set; }

		[FieldName("qrCodeData")]
        public string QRCodeData { get; set; }

		[FieldName("requestId")]
        [Category("\t2-Common")]
        public string RequestId { get; set; }

		[FieldName("clerkId")]
        public string ClerkId { get; set; }

        [FieldName("invoiceNumber")]
        [Category("\t1-Required")]
        public string InvoiceNumber { get; set; }

        [FieldName("invoiceDate")]
        public string InvoiceDate { get; set; }

        [FieldName("paymentDate")]
        public string PaymentDate { get; set; }

        [FieldName("industryType")]
        public string IndustryType { get; set; }

        [FieldName("folioNumber")]
        public string Hotel_FolioNumber { get; set; }

        [FieldName("hotel_checkInDate")]
        public string Hotel_CheckInDate { get; set; }

        [FieldName("hotel_checkOutDate")]
        public string Hotel_CheckOutDate { get; set; }

        [FieldName("hotel_roomRate")]
        public string Hotel_RoomRate { get; set; }

        [FieldName("hotel_roomTax")]
        public string Hotel_RoomTax { get; set; }

        [XmlIgnore]
        [Browsable(false)]
        public string Hotel_RenterName { get; set; } // unused for some time, (5/2010) replaced by bill to addreess fields below

        [FieldName("billTo_firstName")]
        public string BillTo_FirstName { get; set; }

        [FieldName("billTo_lastName")]
        public string BillTo_LastName { get; set; }

        [FieldName("billTo_street1")]
        public string BillTo_Street1 { get; set; }

        [FieldName("billTo_street2")]
        public string BillTo_Street2 { get; set; }

        [FieldName("billTo_city")]
        public string BillTo_City { get; set; }

        [FieldName("billTo_state")]
        public string BillTo_State { get; set; }

        [FieldName("billTo_postalCode")]
        public string BillTo_PostalCode { get; set; }

        [FieldName("billTo_phoneNumber")]
        public string BillTo_PhoneNumber { get; set; }

        [FieldName("billTo_driversLicenseNumber")]
        public string BillTo_DriversLicenseNumber { get; set; }

        [FieldName("billTo_driversLicenseIssuer")]
        public string BillTo_DriversLicenseIssuer { get; set; }

        [FieldName("customerId")]
        public string CustomerId { get; set; }

        /// <summary>
        /// Level 3 data items
        /// </summary>
        [Category("\t2-Common")]
        public Item[] Items { get; set; }

        [FieldName("useDCC")]
        [Category("\t2-Common")]
        public string UseDCC { get; set; }

        [FieldName("eodGroupCode")]
        public string EodGroupCode { get; set; }

        /// <summary>
        /// DefaultValue(unspecified) makes XmlSerializer omit safMode while no mode is chosen;
        /// DisableSAF below reads and writes this same value rather than storing its own.
        /// </summary>
        [FieldName("safMode")]
        [DefaultValue(PosRequestSafMode.unspecified)]
        public PosRequestSafMode SafMode { get; set; }

        /// <summary>
        /// DEPRECATED  Please use SafMode (equivalent name in FRWY).  The SafMode has many more supported options.  'DisableSAF' will be removed in a future release.  
        /// </summary>
        [Browsable(false)]
        public string DisableSAF {
            // Every mode except No reads as "false", including unspecified, Yes, Forced and
            // PosStored; only SafMode == No reads "true".
            get {
                if (this.SafMode != PosRequestSafMode.No) return "false";
                else return "true";
            }
            set {
                // The setter only works one way: a value that ToBool maps to true forces SafMode
                // to No, while any other value leaves SafMode untouched, so "false" never undoes
                // an earlier No.
                if (StringEx.ToBool(value, false)) SafMode = PosRequestSafMode.No;
            }
        }
        /// <summary>
        /// Written whenever any SafMode is set, so SafMode Yes also writes DisableSAF as "false";
        /// only unspecified writes neither.
        /// </summary>
        public bool ShouldSerializeDisableSAF() { return SafMode != PosRequestSafMode.unspecified; }

        /// <summary>
        /// Maps each of the four store-and-forward modes to the request mode of the same name; any
        /// other value throws an ArgumentException that names the "mode" parameter.
        /// </summary>
        public static PosRequestSafMode TranslateDirectPoiSafMode(TransFlow.StoreAndForwardMode mode) {
            switch (mode) {
                case TransFlow.StoreAndForwardMode.PosStored: return PosRequestSafMode.PosStored;
                case TransFlow.StoreAndForwardMode.Forced: return PosRequestSafMode.Forced;
                case TransFlow.StoreAndForwardMode.No: return PosRequestSafMode.No;
                case TransFlow.StoreAndForwardMode.Yes: return PosRequestSafMode.Yes;
                default: throw new ArgumentException("Cannot translate " + mode.ToString(), "mode");
            }
        }

        [FieldName("disableDonation")]
        public bool? DisableDonation { get; set; }
        /// <summary>
        /// A nullable flag gives three states: null writes nothing, while false and true are both
        /// written, so a receiver can tell "not asked" from "explicitly off".
        /// </summary>
        public bool ShouldSerializeDisableDonation() { return DisableDonation.HasValue; }

        [FieldName("donationAmount")]
        public decimal? DonationAmount { get; set; }
        public bool ShouldSerializeDonationAmount() { return DonationAmount.HasValue; }

        [FieldName("donationProvider")]
        public string DonationProvider { get; set; }
        /// <summary>
        /// This is only a null check, so an empty string is still written, unlike ForcedEntryMode,
        /// whose check also skips empty strings.
        /// </summary>
        public bool ShouldSerializeDonationProvider() { return DonationProvider != null; }

        [FieldName("donationCharityMerchantNumber")]
        public string DonationCharityMerchantNumber { get; set; }
        public bool ShouldSerializeDonationCharityMerchantNumber() { return DonationCharityMerchantNumber != null; }

        [FieldName("sigData")]
        public string SigData { get; set; }

        [FieldName("enableAVS")]
        public string EnableAVS { get; set; }

        [FieldName("recurring")]
        public bool? Recurring { get; set; }
        public bool ShouldSerializeRecurring() { return Recurring.HasValue; }

        [FieldName("commerceIndicator")]
        public CommerceType CommerceIndicator { get; set; }
        /// <summary>
        /// Enum properties use their unspecified member as the "not set" marker, and the element is
        /// dropped only for that value.
        /// </summary>
        public bool ShouldSerializeCommerceIndicator() { return CommerceIndicator != CommerceType.unspecified; }

        [Obsolete]
        [FieldName("updateToken")]
        public string UpdateToken { get; set; }

        [FieldName("eodLevel")]
        public string eodLevel { get; set; }

		[FieldName("userData")]
		[Browsable(false)]
        public string UserData { get; set; }

        [FieldName("registerNumber")]
        public string RegisterNumber { get; set; }

        [FieldName("tokenDynExp")]
        public bool? TokenDynExp { get; set; }
        public bool ShouldSerializeTokenDynExp() { return TokenDynExp.HasValue; }

        [FieldName("quickServeFloorLimit")]
        public decimal? QuickServeFloorLimit { get; set; }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeQuickServeFloorLimit() { return QuickServeFloorLimit.HasValue; }

        [FieldName("fallbackReason")]
        public string FallBackReason { get; set; }

		/// <summary>
		/// XML serialized list of line items.  Used for serialization of POSRequest objects; a separate serialization
		/// scheme for communicating with Freeway has been implemented for Level 3 data.
		/// </summary>
		[FieldName("levelThreeItems")]
        [Browsable(false)]
        public string LevelThreeItems {
            // Each read serializes the current Items array again, so the string always matches
            // Items and no separate copy is kept.
            get { return Serialize.SerializeForTransportOrStorage(Items); }
            // Setting this replaces Items outright with the deserialized array; the two members
            // hold one value, so whichever setter runs last wins.
            set { Items = Serialize.Deserialize<Item[]>(value, false); }
        }

        [Browsable(false)]
        public string MaskedLastFour
        {
            get {
                // Needs at least 12 characters, and the output is always eleven X's plus the last
                // four, whatever the length; for example, a 16-digit number ending 1111 gives
                // "XXXXXXXXXXX1111". Null, empty or shorter numbers give null.
                if (!String.IsNullOrEmpty(CardNumber) && CardNumber.Length >= 12)
                    return "XXXXXXXXXXX" + CardNumber.Substring(CardNumber.Length - 4);
                return null;
            }
        }

        [Browsable(false)]
        public bool IsFreewayRequest
        {
            // True when any one of RequestId, CardDataBlockString, CardNumber, Pos_track2e or the
            // Pos_track2 field is non-empty; a request carrying only chip data in Pos_chipData
            // gives false.
            get { return !string.IsNullOrEmpty(RequestId) || !string.IsNullOrEmpty(CardDataBlockString) || !String.IsNullOrEmpty(CardNumber) || !String.IsNullOrEmpty(Pos_track2e) || !String.IsNullOrEmpty(Pos_track2); }
        }

        [XmlIgnore]
        [Browsable(false)]
        public bool Offline { get; set; }

        /// <summary>
        /// Indicates standard or legacy format for signature data.
        /// </summary>
        [FieldName("signatureFormat")]
        public SignatureFormatType SignatureFormat { get; set; }
        public bool ShouldSerializeSignatureFormat() { return SignatureFormat != SignatureFormatType.unspecified; }

        /// <summary>
        /// The receipt automatically printed by the CWR after a transaction.
        /// </summary>
        [XmlElement("receiptFormat")]
        public ReceiptDataFormat ReceiptFormat { get; set; }
        /// <summary>
        /// None means no automatic receipt; the element is then omitted, as it is when no format is set.
        /// </summary>
        public bool ShouldSerializeReceiptFormat() { return ReceiptFormat != ReceiptDataFormat.None && ReceiptFormat != ReceiptDataFormat.unspecified; }

        /// <summary>
        /// The receipt members carry both FieldName and XmlElement; XmlElement fixes the XML
        /// element name independently of the other attribute.
        /// </summary>
        [FieldName("receiptEol")]
        [XmlElement("receiptEol")]
        public string ReceiptEol { get; set; }

        [FieldName("receiptWidth")]
        [XmlElement("receiptWidth")]
        public int? ReceiptWidth { get; set; }
        /// <summary>
        /// The int? values are compared to null, which is the same test as HasValue, so a width or
        /// margin of 0 is still written.
        /// </summary>
        public bool ShouldSerializeReceiptWidth() { return ReceiptWidth != null; }

        [FieldName("receiptMargin")]
        [XmlElement("receiptMargin")]
        public int? ReceiptMargin { get; set; }
        public bool ShouldSerializeReceiptMargin() { return ReceiptMargin != null; }

        [FieldName("cardDataBlockString")]
        public string CardDataBlockString { get; set; }

        [XmlIgnore]
        [Browsable(false)]
        public string ClientVersion { get; set; }

        /// <summary>
        /// DefaultValue(false) makes XmlSerializer write this flag only when it is true.
        /// </summary>
        [Browsable(false)]
        [DefaultValue(false)]
        public bool ConvertToRefundIfSettled { get; set; }

        [FieldName("cardPassword")]
        public string CardPassword { get; set; }

        [FieldName("paymentMethod")]
        public string PaymentMethod { get; set; }

        [FieldName("forceManual")]
        public bool ForceManual { get; set; }
        /// <summary>
        /// This is a plain bool written only when true, so a false value and a missing element read
        /// back the same way.
        /// </summary>
        public bool ShouldSerializeForceManual() { return ForceManual; }

        [FieldName("forcedEntryMode")]
        public string ForcedEntryMode { get; set; }
        /// <summary>
        /// Both null and "" are left out; any non-empty mode is written as given.
        /// </summary>
        public bool ShouldSerializeForcedEntryMode() { return !string.IsNullOrEmpty(ForcedEntryMode); }

        [FieldName("clientId")]
        public string ClientId { get; set; }

        [XmlIgnore]
        [Browsable(false)]
        public string EsKey { get; set; }

		#region Installment Tags
		/// <summary>
		/// Each installment field is written only when set; nothing in this class checks that
		/// InstallmentNumber stays within InstallmentCount.
		/// </summary>
		[FieldName("installmentCount")]
        public int? InstallmentCount { get; set; }
        public bool ShouldSerializeInstallmentCount() { return InstallmentCount.HasValue; }

        [FieldName("installmentNumber")]
        public int? InstallmentNumber { get; set; }
        public bool ShouldSerializeInstallmentNumber() { return InstallmentNumber.HasValue; }
		#endregion Installment Tags

		#region Check Payment
        [FieldName("checkBankTransitNumber")]
        public string CheckBankTransitNumber { get; set; }

        [FieldName("checkAccountNumber")]
        public string CheckAccountNumber { get; set; }

        [FieldName("checkNumber")]
        public string CheckNumber { get; set; }

        [FieldName("checkMicr")]
        public string CheckMicr { get; set; }

        /// <summary>
        /// An unspecified CheckType is left out, the same enum pattern as CommerceIndicator.
        /// </summary>
        [FieldName("checkType")]
        public CheckType CheckType { get; set; }
        public bool ShouldSerializeCheckType() { return CheckType != CheckType.unspecified; }

        [FieldName("checkReaderStatus")]
        public string CheckReaderStatus { get; set; }

        [FieldName("checkAch")]
        public bool? CheckAch { get; set; } // ACH inquiry mostly; for normal payment maybe use SEC code?
        public bool ShouldSerializeCheckAch() { return CheckAch.HasValue; }
		#endregion Check Payment

		#region AllPay
        [FieldName("issuerCode")]
        public string IssuerCode { get; set; }
		#endregion AllPay

		#region File Capture
        [FieldName("businessDate")]
        public string BusinessDate { get; set; }

        /// <summary>
        /// This plain bool has no ShouldSerialize method, so it is always written, false included.
        /// </summary>
        [FieldName("autoVoidChain")]
        public bool AutoVoidChain { get; set; }
		#endregion

        [FieldName("receiptCulture")]
        public string ReceiptCulture { get; set; }

        #region Cashback
        [FieldName("cashbackAmount")]
        public decimal? CashbackAmount { get; set; }
        /// <summary>
        /// The cashback amount and the prompt flag are independent nullables, each written only
        /// when set; neither is checked against ChargeAmount.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeCashbackAmount() { return CashbackAmount.HasValue; }

        [FieldName("promptForCashback")]
        public bool? PromptForCashback { get; set; }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializePromptForCashback() { return PromptForCashback.HasValue; }
		#endregion

		#region ISV
		[FieldName("sellingSystemName")]
        public string SellingSystemName { get; set; }

        [FieldName("sellingSystemVersion")]
        public string SellingSystemVersion { get; set; }

        [FieldName("sellingSystemMiddlewareName")]
        public string SellingSystemMiddlewareName { get; set; }

        [FieldName("sellingSystemMiddlewareVersion ")]
        public string SellingSystemMiddlewareVersion { get; set; }
		#endregion

		/// <summary>
		/// Like Offline and ClientVersion, this XmlIgnore flag is lost when the request passes
		/// through XmlSerializer.
		/// </summary>
		[XmlIgnore]
        [Browsable(false)]
        public bool ForceLegacyReceipt { get; set; }

        /// <summary>
        /// PercentTip and PromptForTip follow the three-state nullable pattern; TipPrompts has no
        /// ShouldSerialize method and follows the default rule for strings.
        /// </summary>
        [FieldName("percentTip")]
        public bool? PercentTip { get; set; }
        public bool ShouldSerializePercentTip() { return PercentTip.HasValue; }

        [FieldName("promptForTip")]
        public bool? PromptForTip { get; set; }
        public bool ShouldSerializePromptForTip() { return PromptForTip.HasValue; }

        [FieldName("tipPrompts")]
        public string TipPrompts { get; set; }

    }
    #endregion POSRequest
}
