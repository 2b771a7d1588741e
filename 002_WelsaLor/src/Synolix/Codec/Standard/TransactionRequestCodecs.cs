/*
 * Defines two request codecs that register the same list of name pairs, entry for entry and in the
 * same order, against two different message types. TransactionRequestOperaFigaroCodec is internal,
 * and TransactionRequestV1Codec is public. Each class fills its own static StandardStructCodec
 * once and shares it among all its instances through GetStructCodec, while CreateMessage supplies
 * a new message object per call. Because the two lists are separate code, an edit to one is not
 * seen by the other, so keep them side by side if they are meant to match.
 */
namespace Synolix.Codec.Standard {
    using WelsaLor;
    using WelsaLor.Compatibility;
    
    /// <summary>
    /// This is a compound codec for message protocols that send different
    /// functionCodes but identical messages; the functionCode is given to
    /// the constructor and defaults to "OPERA_REQ".
    /// </summary>
    internal class TransactionRequestOperaFigaroCodec : StandardMessageCodecBase {
        
        /// <summary>
        /// Shared by every TransactionRequestOperaFigaroCodec, whatever function code it was given.
        /// It is a separate object from the V1 table, even though both hold the same pairs.
        /// </summary>
        private static readonly StandardStructCodec<TransactionRequestOperaFigaro> _codec;
        
        /// <summary>
        /// Runs once before the class is first used. The class is internal, so only code in its own
        /// assembly can construct it, and every such instance gets the table built here.
        /// </summary>
        static TransactionRequestOperaFigaroCodec() {
            StandardStructCodec<TransactionRequestOperaFigaro> codec;
            codec = new StandardStructCodec<TransactionRequestOperaFigaro>();
            // Assigning _codec first means a read of it while the pairs below are still being
            // added returns the partly filled object rather than null.
            _codec = codec;
            codec.AddField("storeId", "StoreId");
            codec.AddField("terminalId", "TerminalId");
            codec.AddField("customerId", "CustomerId");
            codec.AddField("clerkId", "ClerkId");
            codec.AddField("merchantReferenceCode", "MerchantReferenceCode");
            codec.AddField("invoiceNumber", "InvoiceNumber");
            // Not every pair is a case change: chargeAmount pairs with TransactionAmount, and
            // further down cardSource pairs with PaymentDataSource. Searching the code for one
            // string of such a pair will not find the other.
            codec.AddField("chargeAmount", "TransactionAmount");
            codec.AddField("allowPartial", "AllowPartial");
            codec.AddField("taxAmount", "TaxAmount");
            codec.AddField("customerPONumber", "CustomerPONumber");
            codec.AddField("customerPODate", "CustomerPODate");
            codec.AddField("customerCode", "CustomerCode");
            codec.AddField("hstAmount", "HSTAmount");
            codec.AddField("gstAmount", "GSTAmount");
            codec.AddField("pstAmount", "PSTAmount");
            codec.AddField("qstAmount", "QSTAmount");
            codec.AddField("tipAmount", "TipAmount");
            codec.AddField("registerNumber", "RegisterNumber");
            // Only three members take the three-argument form with their own codec from
            // EnumCodecs: TransactionType, PaymentDataSource and TransactionMode. Every other pair
            // in this list uses the two-string form.
            codec.AddField<TransactionType>("transType", "TransactionType", EnumCodecs.TransactionTypeCodec);
            codec.AddField<PaymentDataSource>("cardSource", "PaymentDataSource", EnumCodecs.PaymentDataSourceCodec);
            codec.AddField("cashBackAmount", "CashBackAmount");
            codec.AddField("binRate", "BinRate");
            codec.AddField("dccAmount", "DCCAmount");
            codec.AddField("partialAmount", "PartialAmount");
            codec.AddField("cardType", "CardType");
            codec.AddField("requestId", "RequestId");
            codec.AddField<TransactionMode>("transMode", "TransactionMode", EnumCodecs.TransactionModeCodec);
            codec.AddField("industryDataType", "IndustryDataType");
            codec.AddField("folioNumber", "FolioNumber");
            codec.AddField("checkinDate", "CheckinDate");
            codec.AddField("checkoutDate", "CheckoutDate");
            codec.AddField("expectedDuration", "ExpectedDuration");
            codec.AddField("roomRate", "RoomRate");
            // useDcc pairs with UseDcc here, whereas POSRequestCodec pairs useDCC with UseDCC and
            // the response codecs pair useDcc with DccElected. The same first string does not
            // always lead to the same second one.
            codec.AddField("useDcc", "UseDcc");
            codec.AddField("dCCInquiryOnly", "DCCInquiryOnly");
            codec.AddField("firstSixDigits", "FirstSixDigits");
            codec.AddField("clientApplication", "ClientApplication");
            codec.AddField("clientApplicationVersion", "ClientApplicationVersion");
            codec.AddField("clientEnvironment", "ClientEnvironment");
            // foreignAmt pairs with ForeignAmt here, while both response codecs use foreignAmount
            // with ForeignAmount.
            codec.AddField("foreignAmt", "ForeignAmt");
            codec.AddField("exchangeRate", "ExchangeRate");
            codec.AddField("foreignCurrency", "ForeignCurrency");
            codec.AddField("foreignCurrencyAlpha", "ForeignCurrencyAlpha");
            codec.AddField("margin", "Margin");
            codec.AddField("currencyIndicator", "CurrencyIndicator");
            codec.AddField("binCurrencyCode", "BinCurrencyCode");
            codec.AddField("entryMode", "EntryMode");
            codec.AddField("maskedCardNumber", "MaskedCardNumber");
            codec.AddField("nameOnCard", "NameOnCard");
            codec.AddField("firstName", "FirstName");
            codec.AddField("lastName", "LastName");
            codec.AddField("street1", "Street1");
            codec.AddField("street2", "Street2");
            codec.AddField("city", "City");
            codec.AddField("state", "State");
            codec.AddField("postalCode", "PostalCode");
            codec.AddField("enableAVS", "EnableAVS");
            codec.AddField("createTokenOnly", "CreateTokenOnly");
            codec.AddField("tokenType", "TokenType");
            codec.AddField("orginalAmount", "OriginalAmount");
            codec.AddField("transactionTime", "TransactionTime");
            codec.AddField("cardNumber", "CardNumber");
            codec.AddField("expiryDate", "ExpiryDate");
            codec.AddField("cvNumber", "CvNumber");
            codec.AddField("chipData", "ChipData");
            codec.AddField("sigData", "SigData");
            codec.AddField("isRefund", "IsRefund");
            codec.AddField("forceOffline", "ForceOffline");
            codec.AddField("updateToken", "UpdateToken");
            codec.AddField("verbalAuthCode", "VerbalAuthCode");
            codec.AddField("floorLimit", "FloorLimit");
            codec.AddField("offline", "Offline");
            codec.AddField("getSignature", "GetSignature");
            codec.AddField("forceDeviceUpdate", "ForceDeviceUpdate");
            codec.AddField("cardRead", "CardRead");
            codec.AddField("abort", "Abort");
            codec.AddField("tokenDynExp", "TokenDynExp");
            codec.AddField("quickServeFloorLimit", "QuickServeFloorLimit");
            codec.AddField("serialItems", "SerialItems");
            codec.AddField("isToken", "IsToken");
            codec.AddField("roomNumber", "RoomNumber");
            // authAndCaptureOnly is lowercase in both strings, unlike the pairs around it, and
            // both response codecs register it the same way.
            codec.AddField("authAndCaptureOnly", "authAndCaptureOnly");
            codec.AddField("sigCaptured", "SigCaptured");
            // laneID pairs with LaneId, while POSRequestCodec uses laneId for the same second
            // name, so the first string differs from codec to codec.
            codec.AddField("laneID", "LaneId");
        }
        
        // Creates a TransactionRequestOperaFigaroCodec for the default functionCode.
        public TransactionRequestOperaFigaroCodec() 
                : base("OPERA_REQ") {
        }
        
        // Creates a TransactionRequestOperaFigaroCodec for the given functionCode.
        public TransactionRequestOperaFigaroCodec(string functionCode)
                : base(functionCode) {
        }

        /// <summary>
        /// The pairs are identical to the V1 codec's, so this override and the default function
        /// code are what set the two apart. This one returns a new TransactionRequestOperaFigaro on
        /// each call.
        /// </summary>
        protected override object CreateMessage() {
            return new TransactionRequestOperaFigaro();
        }
        
        /// <summary>
        /// Returns the static table itself, not a copy, so every instance of this class uses the
        /// same pairs.
        /// </summary>
        protected override StandardStructCodecBase GetStructCodec() {
            return _codec;
        }
    }
    
    /// <summary>
    /// This is a compound codec for message protocols that send different
    /// functionCodes but identical messages; the functionCode is given to
    /// the constructor and defaults to "TRANS_REQ".
    /// </summary>
    public class TransactionRequestV1Codec : StandardMessageCodecBase {
        
        /// <summary>
        /// Separate from the OperaFigaro table: the two are built by different static constructors,
        /// so adding a pair to one leaves the other unchanged.
        /// </summary>
        private static readonly StandardStructCodec<TransactionRequestV1> _codec;
        
        /// <summary>
        /// Runs once before the first use of TransactionRequestV1Codec and registers the same pairs
        /// as TransactionRequestOperaFigaroCodec, in the same order.
        /// </summary>
        static TransactionRequestV1Codec() {
            StandardStructCodec<TransactionRequestV1> codec;
            codec = new StandardStructCodec<TransactionRequestV1>();
            // Set before the first AddField, as in the OperaFigaro codec, so no read during
            // construction sees null.
            _codec = codec;
            codec.AddField("storeId", "StoreId");
            codec.AddField("terminalId", "TerminalId");
            codec.AddField("customerId", "CustomerId");
            codec.AddField("clerkId", "ClerkId");
            codec.AddField("merchantReferenceCode", "MerchantReferenceCode");
            codec.AddField("invoiceNumber", "InvoiceNumber");
            // As in the OperaFigaro list, chargeAmount pairs with TransactionAmount rather than
            // with a name built from its own.
            codec.AddField("chargeAmount", "TransactionAmount");
            codec.AddField("allowPartial", "AllowPartial");
            codec.AddField("taxAmount", "TaxAmount");
            codec.AddField("customerPONumber", "CustomerPONumber");
            codec.AddField("customerPODate", "CustomerPODate");
            codec.AddField("customerCode", "CustomerCode");
            codec.AddField("hstAmount", "HSTAmount");
            codec.AddField("gstAmount", "GSTAmount");
            codec.AddField("pstAmount", "PSTAmount");
            codec.AddField("qstAmount", "QSTAmount");
            codec.AddField("tipAmount", "TipAmount");
            codec.AddField("registerNumber", "RegisterNumber");
            // The same three enum-typed pairs as in the OperaFigaro codec, each with its matching
            // codec from EnumCodecs.
            codec.AddField<TransactionType>("transType", "TransactionType", EnumCodecs.TransactionTypeCodec);
            codec.AddField<PaymentDataSource>("cardSource", "PaymentDataSource", EnumCodecs.PaymentDataSourceCodec);
            codec.AddField("cashBackAmount", "CashBackAmount");
            codec.AddField("binRate", "BinRate");
            codec.AddField("dccAmount", "DCCAmount");
            codec.AddField("partialAmount", "PartialAmount");
            codec.AddField("cardType", "CardType");
            codec.AddField("requestId", "RequestId");
            codec.AddField<TransactionMode>("transMode", "TransactionMode", EnumCodecs.TransactionModeCodec);
            codec.AddField("industryDataType", "IndustryDataType");
            codec.AddField("folioNumber", "FolioNumber");
            codec.AddField("checkinDate", "CheckinDate");
            codec.AddField("checkoutDate", "CheckoutDate");
            codec.AddField("expectedDuration", "ExpectedDuration");
            codec.AddField("roomRate", "RoomRate");
            codec.AddField("useDcc", "UseDcc");
            codec.AddField("dCCInquiryOnly", "DCCInquiryOnly");
            codec.AddField("firstSixDigits", "FirstSixDigits");
            codec.AddField("clientApplication", "ClientApplication");
            codec.AddField("clientApplicationVersion", "ClientApplicationVersion");
            codec.AddField("clientEnvironment", "ClientEnvironment");
            codec.AddField("foreignAmt", "ForeignAmt");
            codec.AddField("exchangeRate", "ExchangeRate");
            codec.AddField("foreignCurrency", "ForeignCurrency");
            codec.AddField("foreignCurrencyAlpha", "ForeignCurrencyAlpha");
            codec.AddField("margin", "Margin");
            codec.AddField("currencyIndicator", "CurrencyIndicator");
            codec.AddField("binCurrencyCode", "BinCurrencyCode");
            codec.AddField("entryMode", "EntryMode");
            codec.AddField("maskedCardNumber", "MaskedCardNumber");
            codec.AddField("nameOnCard", "NameOnCard");
            codec.AddField("firstName", "FirstName");
            codec.AddField("lastName", "LastName");
            codec.AddField("street1", "Street1");
            codec.AddField("street2", "Street2");
            codec.AddField("city", "City");
            codec.AddField("state", "State");
            codec.AddField("postalCode", "PostalCode");
            codec.AddField("enableAVS", "EnableAVS");
            codec.AddField("createTokenOnly", "CreateTokenOnly");
            codec.AddField("tokenType", "TokenType");
            codec.AddField("orginalAmount", "OriginalAmount");
            codec.AddField("transactionTime", "TransactionTime");
            codec.AddField("cardNumber", "CardNumber");
            codec.AddField("expiryDate", "ExpiryDate");
            codec.AddField("cvNumber", "CvNumber");
            codec.AddField("chipData", "ChipData");
            codec.AddField("sigData", "SigData");
            codec.AddField("isRefund", "IsRefund");
            codec.AddField("forceOffline", "ForceOffline");
            codec.AddField("updateToken", "UpdateToken");
            codec.AddField("verbalAuthCode", "VerbalAuthCode");
            codec.AddField("floorLimit", "FloorLimit");
            codec.AddField("offline", "Offline");
            codec.AddField("getSignature", "GetSignature");
            codec.AddField("forceDeviceUpdate", "ForceDeviceUpdate");
            codec.AddField("cardRead", "CardRead");
            codec.AddField("abort", "Abort");
            codec.AddField("tokenDynExp", "TokenDynExp");
            codec.AddField("quickServeFloorLimit", "QuickServeFloorLimit");
            codec.AddField("serialItems", "SerialItems");
            codec.AddField("isToken", "IsToken");
            codec.AddField("roomNumber", "RoomNumber");
            codec.AddField("authAndCaptureOnly", "authAndCaptureOnly");
            codec.AddField("sigCaptured", "SigCaptured");
            // Last pair in the list. A pair appended here must also be appended to the OperaFigaro
            // list if the two request types are to stay aligned.
            codec.AddField("laneID", "LaneId");
        }
        
        // Creates a TransactionRequestV1Codec for the default functionCode.
        public TransactionRequestV1Codec() 
                : base("TRANS_REQ") {
        }
        
        // Creates a TransactionRequestV1Codec for the given functionCode.
        public TransactionRequestV1Codec(string functionCode)
                : base(functionCode) {
        }

        /// <summary>
        /// Returns a new TransactionRequestV1 on each call. Since the pairs match the OperaFigaro
        /// codec, this and the TRANS_REQ default are what set this codec apart.
        /// </summary>
        protected override object CreateMessage() {
            return new TransactionRequestV1();
        }
        
        /// <summary>
        /// Every TransactionRequestV1Codec, whatever its function code, gets this same static
        /// table.
        /// </summary>
        protected override StandardStructCodecBase GetStructCodec() {
            return _codec;
        }
    }
}
