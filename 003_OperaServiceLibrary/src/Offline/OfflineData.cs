using Newtonsoft.Json;

namespace OperaServiceLibrary.Offline
{
    /// <summary>
    /// JSON shape of one store-and-forward record. Property names on the wire come from the
    /// JsonProperty attributes, not from the C# names.
    /// </summary>
    public class OfflineData
    {
        /// <summary>
        /// This property allows you to indicate whether the server should allow Incremental Authorization on the respective Store and Forwarded authorization.
        /// </summary>
        [JsonProperty("allowIncrementalAuthorization")]
        public bool AllowIncrementalAuthorization { get; set; }

        /// <summary>
        /// This property indicates the amount that was originally approved during an offline authorization.
        /// </summary>
        [JsonProperty("approvalAmount")]
        public decimal ApprovedAmount { get; set; }

        /// <summary>
        /// This property indicates the approval code of the offline transaction value. This is available as a fall back if the backend does get an approval code.
        /// </summary>
        [JsonProperty("approvalCode")]
        public string ApprovalCode { get; set; }

        /// <summary>
        /// Holds card data as a string as stored; no masking happens here.
        /// </summary>
        [JsonProperty("cardData")]
        public string CardData { get; set; }

        /// <summary>
        /// Free-form card type text.
        /// </summary>
        [JsonProperty("cardType")]
        public string CardType { get; set; }

        /// <summary>
        /// For EMV Cards, the HEX string of brand EMV TLV data (TLV1).
        /// </summary>
        [JsonProperty("chipData")]
        public string ChipData { get; set; }

        /// <summary>
        /// Gets or sets the client environment for transaction replay.
        /// </summary>
        [JsonProperty("clientEnvironment")]
        public string ClientEnvironment { get; set; }

        /// <summary>
        /// This property provides the respective error code for a transaction's store and forward error.
        /// </summary>
        [JsonProperty("errorCode")]
        public int ErrorCode { get; set; }

        /// <summary>
        /// This property returns expiration card data in YYMM format.
        /// </summary>
        [JsonProperty("expiryDate")]
        public string ExpiryDate { get; set; }

        /// <summary>
        /// This property returns the Hotel Folio to replay transactions for during Hotel Check Out.
        /// </summary>
        [JsonProperty("folioNumber")]
        public string FolioNumber { get; set; }

        /// <summary>
        /// This property returns the card data with some of the card number's digits masked.
        /// </summary>
        [JsonProperty("maskedCardNumber")]
        public string MaskedCardNumber { get; set; }

        /// <summary>
        /// This property is used to associate an idempotency key to an offline authorization.
        /// </summary>
        [JsonProperty("merchantReferenceCode")]
        public string MerchantReferenceCode { get; set; }

        /// <summary>
        /// For EMV Cards, the hex string of brand EMV TLV data (TLV1).
        /// </summary>
        [JsonProperty("originalChipData")]
        public string OriginalChipData { get; set; }

        /// <summary>
        /// This read-only property returns the offline POS request type.
        /// </summary>
        [JsonProperty("posRequestType")]
        public long PosRequestType { get; set; }

        /// <summary>
        /// This read-only property returns the serialized POS response.
        /// </summary>
        [JsonProperty("serializedPosResponse")]
        public string SerializedPosResponse { get; set; }

        /// <summary>
        /// This read-only property returns the serialized transaction request.
        /// </summary>
        [JsonProperty("serializedTransactionRequest")]
        public string SerializedTransactionRequest { get; set; }

        /// <summary>
        /// This property is a second signature data
        /// </summary>
        [JsonProperty("signatureData")]
        public string SignatureData { get; set; }

        /// <summary>
        /// This property is required.
        /// </summary>
        [JsonProperty("storeId")]
        public string StoreId { get; set; }

        /// <summary>
        /// This property is required.
        /// </summary>
        [JsonProperty("terminalId")]
        public string TerminalId { get; set; }

        /// <summary>
        /// This property allows you to specify the tip amount for the respective Store and Forwarded transaction.
        /// </summary>
        [JsonProperty("tipAmount")]
        public decimal? TipAmount { get; set; }

        /// <summary>
        /// This read-only property returns the transaction id for a transaction.
        /// </summary>
        [JsonProperty("transactionId")]
        public string TransactionId { get; set; }

        /// <summary>
        /// This property determines whether a respective Store and Forwarded transaction uses DCC on replay.
        /// </summary>
        [JsonProperty("useDcc")]
        public bool UseDcc { get; set; }

        /// <summary>
        /// This property can be used in conjunction with Gift and Loyalty Cards or Pseudo Cards (i.e. Merchant or Employee IDs). 
        /// </summary>
        [JsonProperty("userData")]
        public string UserData { get; set; }
    }
}
