/*
 * Defines the wire field maps for a transaction request and its response, each as a codec class
 * built on StandardMessageCodecBase. Each class builds one static StandardStructCodec when the
 * type initializes. That map pairs a wire name with a message property, and some fields also get a
 * value codec for an enum, a nested message codec, or a pair of conversion delegates. Two
 * overrides give the base class a new message object from CreateMessage and the shared map from
 * GetStructCodec. The constructors only pass a function code to the base, so a subclass that
 * passes its own code still shares the map of the class it extends.
 */
using WelsaLor;

namespace Synolix.Codec.Standard
{
    /// <remarks>
    /// This class is stateless; each call to DeserializeFrom() and SerializeTo() create
    /// a new message instance, so multiple messages may be serialized & deserialized
    /// concurrently from multiple threads.
    /// </remarks>
    public class TransactionRequestCodec : StandardMessageCodecBase
    {
        /// <summary>
        /// Initialized once per type from CreateStructCodec and shared by every instance, subclass
        /// instances included. Within this class, fields are added to it nowhere else, so a new
        /// wire field means a new AddField call in that method.
        /// </summary>
        private static readonly StandardStructCodec<TransactionRequest> _codec = CreateStructCodec();

        /// <summary>
        /// Builds the field map between the wire names and the message properties.
        /// </summary>
        private static StandardStructCodec<TransactionRequest> CreateStructCodec()
        {
            // Each AddField call below takes the wire name first and the TransactionRequest
            // property second. Most pairs differ only in the case of the first letter, so the
            // entries whose words differ are the ones easy to miss when searching for a field by
            // one name.
            var codec = new StandardStructCodec<TransactionRequest>();
            codec.AddField("clientId", "ClientId");
            codec.AddField("storeId", "StoreId");
            codec.AddField("terminalId", "TerminalId");
            codec.AddField("esKey", "EsKey");
            codec.AddField("customerId", "CustomerId");
            codec.AddField("clerkId", "ClerkId");
            codec.AddField("merchantReferenceCode", "MerchantReferenceCode");
            codec.AddField("invoiceNumber", "InvoiceNumber");
            codec.AddField("posSequenceNumber", "PosSequenceNumber");
            // The wire name invoiceDateTime fills InvoiceDate, so a search for either name alone
            // won't show the other.
            codec.AddField("invoiceDateTime", "InvoiceDate");
            codec.AddField("paymentDate", "PaymentDate");
            // chargeAmount on the wire maps to TransactionAmount. The response map sends its
            // amount under the wire name amount into ApprovedAmount, so the request and response
            // amounts use different wire names.
            codec.AddField("chargeAmount", "TransactionAmount");
            codec.AddField("currency", "Currency");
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
            codec.AddField("recurring", "Recurring");
            // Enum fields call the generic overload, naming the enum type and passing that enum's
            // EnumCodecs entry as a third argument; the remaining fields use the two-argument
            // form.
            codec.AddField<CommerceType>("commerceIndicator", "CommerceIndicator", EnumCodecs.CommerceTypeCodec);
            codec.AddField("installmentNumber", "InstallmentNumber");
            codec.AddField("installmentCount", "InstallmentCount");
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
            codec.AddField("roomTax", "RoomTax");
            // useDcc on the wire fills PromptForDcc here, while the response map reads the same
            // wire name into DccElected.
            codec.AddField("useDcc", "PromptForDcc");
            codec.AddField("disableSAF", "DisableSAF");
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
            codec.AddField("phoneNumber", "PhoneNumber");
            codec.AddField("driversLicenseNumber", "DriversLicenseNumber");
            codec.AddField("driversLicenseIssuer", "DriversLicenseIssuer");
            codec.AddField("enableAVS", "EnableAVS");
            codec.AddField("createTokenOnly", "CreateTokenOnly");
            codec.AddField("tokenType", "TokenType");
            // The wire name is spelled orginalAmount, exactly as written, while the property is
            // OriginalAmount. The first string is what appears on the wire, so it must stay as it
            // is for existing messages to match.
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
            codec.AddField("forcedKeyed", "ForcedKeyed");
            codec.AddField("declineReplayCount", "DeclineReplayCount");
            codec.AddField("paymentKey", "PaymentKey");
            codec.AddField("originalSubmitDate", "OriginalSubmitDate");
            // signatureFormat uses the same EnumCodecs.SignatureFormatTypeCodec as the response
            // map, so both directions share one conversion for this enum.
            codec.AddField<SignatureFormatType>("signatureFormat", "SignatureFormat", EnumCodecs.SignatureFormatTypeCodec);
            // This field holds a whole Freeway.Clients.SoapWebReference.RequestMessage rather than
            // a scalar. It passes RequestMessageCodec.Instance in the same third position the enum
            // fields use for their EnumCodecs entry, and it fills the property
            // FreewayRequestTemplate under the wire name template.
            codec.AddField<Freeway.Clients.SoapWebReference.RequestMessage>("template", "FreewayRequestTemplate", RequestMessageCodec.Instance);
            codec.AddField("cardPassword", "CardPassword");
            codec.AddField("paymentMethod", "PaymentMethod");
            // laneID, with a capital ID on the wire, fills LaneId; the response map uses the same
            // pair.
            codec.AddField("laneID", "LaneId");
            codec.AddField("supportDeviceInfo", "SupportDeviceInfo");
            codec.AddField("supportDeviceReset", "SupportDeviceReset");
            codec.AddField("forceManual", "ForceManual");
            codec.AddField("checkBankTransitNumber", "CheckBankTransitNumber");
            codec.AddField("checkAccountNumber", "CheckAccountNumber");
            // checkNumber fills CheckNumber here. In the response map the same wire name fills
            // CheckCheckNumber, and CheckNumber there comes from invoiceNumber instead.
            codec.AddField("checkNumber", "CheckNumber");
            codec.AddField("checkMicr", "CheckMicr");
            codec.AddField<CheckType>("checkType", "CheckType", EnumCodecs.CheckTypeCodec);
            codec.AddField("checkReaderStatus", "CheckReaderStatus");
            codec.AddField("checkAch", "CheckAch");
            codec.AddField("issuerCode", "IssuerCode");
            codec.AddField("businessDate", "BusinessDate");
            codec.AddField("isDccOnDeviceRequest", "IsDccOnDeviceRequest");
            codec.AddField("foreignCurrencyScale", "ForeignCurrencyScale");
            codec.AddField("dccHostData", "DccHostData");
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
            codec.AddField("donationPromptMethod", "DonationPromptMethod");
            codec.AddField("donationCharityMerchantNumber", "DonationCharityMerchantNumber");
            codec.AddField("promptForCashback", "PromptForCashback");
            // The map is complete once it is returned. It is stored in _codec and is not extended
            // afterwards anywhere in this class.
            return codec;
        }

        /// <summary>Initializes the codec.</summary>
        public TransactionRequestCodec() : base("POITRANS_REQ") { }

        /// <summary>
        /// Initializes the codec. This constructor is necessary for subclasses to pass
        /// it a different function code.
        /// </summary>
        public TransactionRequestCodec(string functionCode) : base(functionCode) { }

        /// <summary>
        /// Creates a new instance of
        /// <see cref="WelsaLor.TransactionRequest"/>.
        /// </summary>
        protected override object CreateMessage()
        {
            // Returns a new TransactionRequest on each call, so no message state is kept in the
            // codec between calls.
            return new TransactionRequest();
        }

        /// <summary>
        /// Returns a structure codec for this message.
        /// </summary>
        protected override StandardStructCodecBase GetStructCodec()
        {
            // Returns the one static map on every call, so instances built with a different
            // function code still read and write the same fields.
            return _codec;
        }
    }


    /// <remarks>
    /// This class is stateless; each call to DeserializeFrom() and SerializeTo() create
    /// a new message instance, so multiple messages may be serialized & deserialized
    /// concurrently from multiple threads.
    /// </remarks>
    public class TransactionResponseCodec : StandardMessageCodecBase
    {
        /// <summary>
        /// Follows the same pattern as the request map: it is built once per type and shared.
        /// Several wire names here also occur in the request map but fill differently named
        /// properties.
        /// </summary>
        private static readonly StandardStructCodec<TransactionResponse> _codec = CreateStructCodec();

        /// <summary>
        /// Builds the field map between the wire names and the message properties.
        /// </summary>
        private static StandardStructCodec<TransactionResponse> CreateStructCodec()
        {
            var codec = new StandardStructCodec<TransactionResponse>();
            // requestId fills RequestId in both maps; prevRequestId has no entry in the request
            // map.
            codec.AddField("requestId", "RequestId");
            codec.AddField("prevRequestId", "PrevRequestId");
            codec.AddField("accountBalance", "AccountBalance");
            codec.AddField("partialApproval", "PartialApproval");
            codec.AddField("partialAmount", "PartialAmount");
            // amount fills ApprovedAmount, while the request sends its amount as chargeAmount into
            // TransactionAmount.
            codec.AddField("amount", "ApprovedAmount");
            codec.AddField("maskedCard", "MaskedCardNumber");
            // The auth prefix on these two wire names becomes Approval on the properties: authDate
            // fills ApprovalDate and authCode fills ApprovalCode.
            codec.AddField("authDate", "ApprovalDate");
            codec.AddField("authCode", "ApprovalCode");
            // cardType fills CardTypeCode here but CardType in the request map, so the same wire
            // name lands in different properties depending on direction.
            codec.AddField("cardType", "CardTypeCode");
            codec.AddField("token", "Token");
            // cardExp fills ExpiryDate, while the request fills its ExpiryDate from the wire name
            // expiryDate.
            codec.AddField("cardExp", "ExpiryDate");
            // Same wire name useDcc as in the request, but the value goes to DccElected rather
            // than PromptForDcc.
            codec.AddField("useDcc", "DccElected");
            // The property name is written authAndCaptureOnly with a lowercase first letter, the
            // same as the wire name, unlike the other entries in this map.
            codec.AddField("authAndCaptureOnly", "authAndCaptureOnly");
            codec.AddField("exchangeRate", "ExchangeRate");
            codec.AddField("foreignCurrency", "ForeignCurrency");
            codec.AddField("foreignCurrencyAlpha", "ForeignCurrencyAlpha");
            codec.AddField("foreignCurrencyScale", "ForeignCurrencyScale");
            codec.AddField("foreignAmount", "ForeignAmount");
            codec.AddField("margin", "Margin");
            codec.AddField("hostData", "HostData");
            codec.AddField("merchantReferenceCode", "MerchantReferenceCode");
            // invoiceNumber fills CheckNumber here, whereas the request map fills InvoiceNumber.
            // For example, a response carrying invoiceNumber and checkNumber sets CheckNumber from
            // the first and CheckCheckNumber from the second.
            codec.AddField("invoiceNumber", "CheckNumber");
            codec.AddField("sigCaptured", "SigCaptured");
            codec.AddField("entryMode", "EntryMode");
            codec.AddField("originalchipData", "OriginalChipData");
            codec.AddField("chipData", "ChipData");
            codec.AddField("signature", "Signature");
            codec.AddField("network", "Network");
            codec.AddField("requestType", "RequestType");
            codec.AddField("batchNumOrBusinessDate", "BatchNumOrBusinessDate");
            codec.AddField("printFlag", "PrintFlag");
            codec.AddField("promptMessage", "PromptMessage");
            // receiptChipData passes two delegates instead of a codec object:
            // TransactionResponse.DeserializeReceiptChipData for reading into a MsrLib.ChipData
            // and SerializeReceiptChipData for writing it. They handle one value in opposite
            // directions, so a change to one needs the matching change in the other.
            codec.AddField<MsrLib.ChipData>("receiptChipData", "ReceiptChipData",
                TransactionResponse.DeserializeReceiptChipData,
                TransactionResponse.SerializeReceiptChipData);
            codec.AddField("nameOnCard", "NameOnCard");
            codec.AddField("cardData", "CardData");
            codec.AddField("responseCardData", "ResponseCardData");
            codec.AddField("tokenExpiration", "TokenExpiration");
            codec.AddField("avsCode", "AvsCode");
            codec.AddField("avsCodeRaw", "AvsCodeRaw");
            codec.AddField("cvCode", "CvCode");
            codec.AddField("cvCodeRaw", "CvCodeRaw");
            codec.AddField("dCCDisclaimer", "DCCDisclaimer");
            // From EncMode through TrackKsn, the wire names start with a capital letter and match
            // their property names exactly.
            codec.AddField("EncMode", "EncMode");
            codec.AddField("MsrType", "MsrType");
            codec.AddField("Track1", "Track1");
            codec.AddField("Track1e", "Track1e");
            codec.AddField("Track1m", "Track1m");
            codec.AddField("Track1len", "Track1len");
            codec.AddField("Track2", "Track2");
            codec.AddField("Track2e", "Track2e");
            codec.AddField("Track2m", "Track2m");
            codec.AddField("Track2len", "Track2len");
            codec.AddField("Tracke", "Tracke");
            codec.AddField("TrackKsn", "TrackKsn");
            codec.AddField("receiptMessage", "ReceiptMessage");
            codec.AddField("networkLabel", "NetworkLabel");
            codec.AddField("networkProgramId", "NetworkProgramId");
            // chipaac and the three tac wire names fill ChipDecline, TACDenial, TACOnline and
            // TACDefault, so the properties share no spelling with the wire names.
            codec.AddField("chipaac", "ChipDecline");
            codec.AddField("tacdn", "TACDenial");
            codec.AddField("taco", "TACOnline");
            codec.AddField("tacdf", "TACDefault");
            codec.AddField("pinVerified", "PinVerified");
            codec.AddField("deviceVerified", "DeviceVerified");
            // sigRequired fills SignatureRequired, not a property named SigRequired.
            codec.AddField("sigRequired", "SignatureRequired");
            codec.AddField("tipAmount", "TipAmount");
            codec.AddField("cashBackAmount", "CashBackAmount");
            // This entry uses the same enum codec as the request's signatureFormat entry; changing
            // the codec for one direction alone would make the two maps disagree.
            codec.AddField<SignatureFormatType>("signatureFormat", "SignatureFormat", EnumCodecs.SignatureFormatTypeCodec);
            codec.AddField("decision", "Decision");
            codec.AddField("errorCode", "ErrorCode");
            codec.AddField("message", "Message");
            codec.AddField("laneID", "LaneId");
            codec.AddField("deviceSerialNumber", "DeviceSerialNumber");
            codec.AddField("deviceModel", "DeviceModel");
            codec.AddField("firmwareVersion", "FirmwareVersion");
            codec.AddField("emvEnabled", "EmvEnabled");
            codec.AddField("batteryLevel", "BatteryLevel");
            codec.AddField("batteryStatus", "BatteryStatus");
            codec.AddField("brand", "Brand");
            codec.AddField("reconciliationId", "ReconciliationId");
            codec.AddField("checkTransactionStatus", "CheckTransactionStatus");
            codec.AddField("checkTraceId", "CheckTraceId");
            codec.AddField("checkApprovalCode", "CheckApprovalCode");
            // The property here is CheckCheckNumber. CheckNumber on this message is already filled
            // from invoiceNumber above, so the two must stay distinct.
            codec.AddField("checkNumber", "CheckCheckNumber");
            codec.AddField("checkReturnFee", "CheckReturnFee");
            codec.AddField("checkReturnNote", "CheckReturnNote");
            codec.AddField("checkTerminalId", "CheckTerminalId");
            codec.AddField("checkMerchantId", "CheckMerchantId");
            codec.AddField("checkDenialRecordNumber", "CheckDenialRecordNumber");
            // The donation fields mirror the request's donationAmount, donationProvider and
            // donationCharityMerchantNumber, while donationDisclaimer appears only in this map.
            codec.AddField("donationAmount", "DonationAmount");
            codec.AddField("donationProvider", "DonationProvider");
            codec.AddField("donationDisclaimer", "DonationDisclaimer");
            codec.AddField("donationCharityMerchantNumber", "DonationCharityMerchantNumber");
            // The finished response map goes to _codec and is not changed afterwards within this
            // class.
            return codec;
        }

        /// <summary>Initializes the codec.</summary>
        public TransactionResponseCodec() : base("POITRANS_RSP") { }

        /// <summary>
        /// Initializes the codec. This constructor is necessary for subclasses to pass
        /// it a different function code.
        /// </summary>
        public TransactionResponseCodec(string functionCode) : base(functionCode) { }

        /// <summary>
        /// Creates a new instance of
        /// <see cref="WelsaLor.TransactionResponse"/>.
        /// </summary>
        protected override object CreateMessage()
        {
            // Returns a new TransactionResponse on each call, so concurrent decodes never share a
            // message object.
            return new TransactionResponse();
        }

        /// <summary>
        /// Returns a structure codec for this message.
        /// </summary>
        protected override StandardStructCodecBase GetStructCodec()
        {
            // Returns the shared static map, the same object for every instance and every function
            // code.
            return _codec;
        }
    }
}
