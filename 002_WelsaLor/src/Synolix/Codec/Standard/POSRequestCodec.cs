/*
 * Builds one table of name pairs for POSRequest and serves it through a message codec. The static
 * constructor fills the shared StandardStructCodec once, before the type is first used. Every
 * POSRequestCodec then hands that same table to StandardMessageCodecBase through GetStructCodec,
 * whatever function code it was built with, and CreateMessage supplies a new POSRequest for each
 * call. Changing a pair here therefore changes it for every function code at once.
 */
namespace Synolix.Codec.Standard {
    using WelsaLor;
    
    /// <summary>
    /// This is a compound codec for message protocols that send different
    /// functionCodes but identical messages; the functionCode is given to
    /// the constructor and defaults to "POS_REQ".
    /// </summary>
    public class POSRequestCodec : StandardMessageCodecBase {
        
        /// <summary>
        /// Shared by all instances of this class, and the reference cannot change after the static
        /// constructor. The function code an instance was built with has no effect on which pairs
        /// it uses.
        /// </summary>
        private static readonly StandardStructCodec<POSRequest> _codec;
        
        /// <summary>
        /// Runs once, before the first instance is created or the type is otherwise first touched.
        /// The pairs are therefore registered exactly once per load of the type, and every instance
        /// sees the complete list.
        /// </summary>
        static POSRequestCodec() {
            StandardStructCodec<POSRequest> codec;
            codec = new StandardStructCodec<POSRequest>();
            // The field is set before any pair is added, so code that reads _codec while this
            // constructor is still running gets the object being filled rather than null.
            _codec = codec;
            // Each call pairs a first name with a second for one piece of POSRequest data. The
            // two-string form leaves the choice of value conversion to StandardStructCodec. Even
            // where the strings differ only in the case of their first letter, as here, each is
            // passed separately, so editing one is not carried over to the other.
            codec.AddField("requestGuid", "RequestGuid");
            // Enum-typed data takes the three-argument form with an explicit codec from
            // EnumCodecs. Five members in this table do so, each with the codec that matches its
            // own enum type.
            codec.AddField<POSRequestType>("requestType", "RequestType", EnumCodecs.POSRequestTypeCodec);
            codec.AddField("cardNumber", "CardNumber");
            codec.AddField("expiryDate", "ExpiryDate");
            codec.AddField("cvNumber", "CvNumber");
            codec.AddField("cardType", "CardType");
            codec.AddField("tokenType", "TokenType");
            codec.AddField("chargeAmount", "ChargeAmount");
            codec.AddField("currency", "Currency");
            codec.AddField("VerbalAuthCode", "VerbalAuthCode");
            codec.AddField("taxAmount", "TaxAmount");
            codec.AddField("customerPONumber", "CustomerPONumber");
            codec.AddField("customerPODate", "CustomerPODate");
            codec.AddField("customerCode", "CustomerCode");
            codec.AddField("hstAmount", "HSTAmount");
            codec.AddField("gstAmount", "GSTAmount");
            codec.AddField("pstAmount", "PSTAmount");
            codec.AddField("qstAmount", "QSTAmount");
            codec.AddField("tipAmount", "TipAmount");
            codec.AddField("allowPartial", "AllowPartial");
            codec.AddField("clientEnvironment", "ClientEnvironment");
            codec.AddField("storeId", "StoreId");
            codec.AddField("terminalId", "TerminalId");
            codec.AddField("workstationId", "WorkstationId");
            codec.AddField("transactionId", "TransactionId");
            codec.AddField("floorLimit", "FloorLimit");
            // This pair and the next eight use a pos_ prefix in the first name and Pos_ in the
            // second, differing only in the case of that letter.
            codec.AddField("pos_originalChipData", "Pos_originalChipData");
            codec.AddField("pos_chipData", "Pos_chipData");
            codec.AddField("pos_trackKsn", "Pos_trackKsn");
            codec.AddField("pos_track2e", "Pos_track2e");
            codec.AddField("pos_track2len", "Pos_track2len");
            codec.AddField("pos_msrType", "Pos_msrType");
            codec.AddField("pos_encMode", "Pos_encMode");
            codec.AddField("pos_entryMode", "Pos_entryMode");
            codec.AddField("pos_sequenceNumber", "Pos_sequenceNumber");
            codec.AddField("cardIssuer", "CardIssuer");
            codec.AddField("maskedCardNumber", "MaskedCardNumber");
            codec.AddField("merchantReferenceCode", "MerchantReferenceCode");
            codec.AddField("qrCodeData", "QRCodeData");
            codec.AddField("requestId", "RequestId");
            codec.AddField("clerkId", "ClerkId");
            codec.AddField("invoiceNumber", "InvoiceNumber");
            codec.AddField("invoiceDate", "InvoiceDate");
            codec.AddField("industryType", "IndustryType");
            // The two names differ in more than case here: folioNumber pairs with
            // Hotel_FolioNumber, while the four hotel entries below carry a hotel_ prefix on both
            // sides.
            codec.AddField("folioNumber", "Hotel_FolioNumber");
            codec.AddField("hotel_checkInDate", "Hotel_CheckInDate");
            codec.AddField("hotel_checkOutDate", "Hotel_CheckOutDate");
            codec.AddField("hotel_roomRate", "Hotel_RoomRate");
            codec.AddField("hotel_roomTax", "Hotel_RoomTax");
            codec.AddField("billTo_firstName", "BillTo_FirstName");
            codec.AddField("billTo_lastName", "BillTo_LastName");
            codec.AddField("billTo_street1", "BillTo_Street1");
            codec.AddField("billTo_street2", "BillTo_Street2");
            codec.AddField("billTo_city", "BillTo_City");
            codec.AddField("billTo_state", "BillTo_State");
            codec.AddField("billTo_postalCode", "BillTo_PostalCode");
            codec.AddField("billTo_phoneNumber", "BillTo_PhoneNumber");
            codec.AddField("billTo_driversLicenseNumber", "BillTo_DriversLicenseNumber");
            codec.AddField("billTo_driversLicenseIssuer", "BillTo_DriversLicenseIssuer");
            codec.AddField("customerId", "CustomerId");
            codec.AddField("useDCC", "UseDCC");
            codec.AddField<PosRequestSafMode>("safMode", "SafMode", EnumCodecs.PosRequestSafModeCodec);
            codec.AddField("sigData", "SigData");
            codec.AddField("enableAVS", "EnableAVS");
            codec.AddField("recurring", "Recurring");
            codec.AddField<CommerceType>("commerceIndicator", "CommerceIndicator", EnumCodecs.CommerceTypeCodec);
            codec.AddField("installmentNumber", "InstallmentNumber");
            codec.AddField("installmentCount", "InstallmentCount");
            codec.AddField("updateToken", "UpdateToken");
            codec.AddField("eodGroupCode", "EodGroupCode");
            codec.AddField("eodLevel", "eodLevel");
            codec.AddField("userData", "UserData");
            codec.AddField("registerNumber", "RegisterNumber");
            codec.AddField("tokenDynExp", "TokenDynExp");
            codec.AddField("quickServeFloorLimit", "QuickServeFloorLimit");
            // The second string is not always the first with a capital letter: fallbackReason
            // pairs with FallBackReason, which has an inner capital B, so neither can be derived
            // from the other mechanically.
            codec.AddField("fallbackReason", "FallBackReason");
            codec.AddField("levelThreeItems", "LevelThreeItems");
            codec.AddField<SignatureFormatType>("signatureFormat", "SignatureFormat", EnumCodecs.SignatureFormatTypeCodec);
            codec.AddField("receiptEol", "ReceiptEol");
            codec.AddField("receiptWidth", "ReceiptWidth");
            codec.AddField("receiptMargin", "ReceiptMargin");
            codec.AddField("cardDataBlockString", "CardDataBlockString");
            codec.AddField("cardPassword", "CardPassword");
            codec.AddField("paymentMethod", "PaymentMethod");
            codec.AddField("paymentDate", "PaymentDate");
            codec.AddField("laneId", "LaneId");
            codec.AddField("forceManual", "ForceManual");
            codec.AddField("forcedEntryMode", "ForcedEntryMode");
            codec.AddField("checkBankTransitNumber", "CheckBankTransitNumber");
            codec.AddField("checkAccountNumber", "CheckAccountNumber");
            codec.AddField("checkNumber", "CheckNumber");
            codec.AddField("checkMicr", "CheckMicr");
            codec.AddField<CheckType>("checkType", "CheckType", EnumCodecs.CheckTypeCodec);
            codec.AddField("checkReaderStatus", "CheckReaderStatus");
            codec.AddField("checkAch", "CheckAch");
            codec.AddField("issuerCode", "IssuerCode");
            codec.AddField("businessDate", "BusinessDate");
            codec.AddField("clientId", "ClientId");
            codec.AddField("receiptCulture", "ReceiptCulture");
            codec.AddField("sellingSystemName", "SellingSystemName");
            codec.AddField("sellingSystemVersion", "SellingSystemVersion");
            codec.AddField("sellingSystemMiddlewareName", "SellingSystemMiddlewareName");
            codec.AddField("sellingSystemMiddlewareVersion", "SellingSystemMiddlewareVersion");
            codec.AddField("percentTip", "PercentTip");
            codec.AddField("promptForTip", "PromptForTip");
            codec.AddField("tipPrompts", "TipPrompts");
            codec.AddField("disableDonation", "DisableDonation");
            codec.AddField("donationAmount", "DonationAmount");
            codec.AddField("donationProvider", "DonationProvider");
            codec.AddField("donationCharityMerchantNumber", "DonationCharityMerchantNumber");
            codec.AddField("cashbackAmount", "CashbackAmount");
            codec.AddField("promptForCashback", "PromptForCashback");
        }
        
        // Creates a POSRequestCodec for the default functionCode.
        public POSRequestCodec() 
                : base("POS_REQ") {
        }
        
        // Creates a POSRequestCodec for the given functionCode.
        public POSRequestCodec(string functionCode)
                : base(functionCode) {
        }

        /// <summary>
        /// Returns a new POSRequest on every call, so no two calls hand out the same object.
        /// </summary>
        protected override object CreateMessage() {
            return new POSRequest();
        }
        
        /// <summary>
        /// Returns the static table rather than a per-instance one, so all POSRequestCodec objects
        /// use the same pairs, whatever their function code.
        /// </summary>
        protected override StandardStructCodecBase GetStructCodec() {
            return _codec;
        }
    }
}
