/*
 * Defines two response codecs, each filling its own static StandardStructCodec once and sharing it
 * among all its instances. TransactionResponseOperaFigaroCodec is internal, and
 * TransactionResponseV1Codec is public. Unlike the request pair, the two lists differ. V1
 * registers more members, among them partial approval, receipt, track, AVS and a long run of tag
 * fields. OperaFigaro keeps a shorter list that pairs descriptive names with tag-style second
 * names. Every pair in both lists uses the two-string form, and none supplies an explicit codec.
 */
namespace Synolix.Codec.Standard {
    using WelsaLor;
    using WelsaLor.Compatibility;
    
    /// <summary>
    /// This is a compound codec for message protocols that send different
    /// functionCodes but identical messages; the functionCode is given to
    /// the constructor and defaults to "OPERA_RSP".
    /// </summary>
    internal class TransactionResponseOperaFigaroCodec : StandardMessageCodecBase {
        
        /// <summary>
        /// Shared by every TransactionResponseOperaFigaroCodec. The V1 codec below keeps a
        /// separate, longer table.
        /// </summary>
        private static readonly StandardStructCodec<TransactionResponseOperaFigaro> _codec;
        
        /// <summary>
        /// Runs once before first use of the class. _codec is set before the first pair is added,
        /// so a read during construction sees the object rather than null.
        /// </summary>
        static TransactionResponseOperaFigaroCodec() {
            StandardStructCodec<TransactionResponseOperaFigaro> codec;
            codec = new StandardStructCodec<TransactionResponseOperaFigaro>();
            _codec = codec;
            codec.AddField("requestId", "RequestId");
            // balance pairs with AccountBalance here, while the V1 codec reaches the same second
            // name from accountBalance.
            codec.AddField("balance", "AccountBalance");
            codec.AddField("amount", "ApprovedAmount");
            codec.AddField("maskedCard", "MaskedCardNumber");
            codec.AddField("authCode", "ApprovalCode");
            codec.AddField("cardType", "CardTypeCode");
            codec.AddField("token", "Token");
            // tokenExp pairs with ExpiryDate here. V1 instead pairs cardExp with ExpiryDate and
            // registers TokenExpiration as a separate pair, so the two codecs attach different
            // first names to ExpiryDate.
            codec.AddField("tokenExp", "ExpiryDate");
            // useDcc pairs with DccElected, and invoiceNumber below pairs with CheckNumber. Both
            // codecs in this file use these same pairings.
            codec.AddField("useDcc", "DccElected");
            codec.AddField("authAndCaptureOnly", "authAndCaptureOnly");
            codec.AddField("exchangeRate", "ExchangeRate");
            codec.AddField("foreignCurrency", "ForeignCurrency");
            codec.AddField("foreignCurrencyAlpha", "ForeignCurrencyAlpha");
            codec.AddField("foreignAmount", "ForeignAmount");
            codec.AddField("margin", "Margin");
            codec.AddField("merchantReferenceCode", "MerchantReferenceCode");
            codec.AddField("invoiceNumber", "CheckNumber");
            codec.AddField("sigCaptured", "SigCaptured");
            codec.AddField("entryMode", "EntryMode");
            codec.AddField("chipData", "ChipData");
            codec.AddField("signature", "Signature");
            codec.AddField("nameOnCard", "NameOnCard");
            codec.AddField("decision", "Decision");
            codec.AddField("errorCode", "ErrorCode");
            codec.AddField("message", "Message");
            codec.AddField("FirstDataEMVTags", "FirstDataEMVTags");
            // From here the chip-data entries pair long descriptive first names with short second
            // names such as emvAID and Tag50. The V1 codec instead pairs emvAID with emvAID and
            // tag50 with Tag50.
            codec.AddField("emvApplicationIdentifierAIDcard", "emvAID");
            codec.AddField("emvTerminalVerificationResults", "emvTVR");
            codec.AddField("emvTransactionStatusInformation", "emvTSI");
            codec.AddField("emvApplicationLabel", "Tag50");
            codec.AddField("emvAppPreferredName", "Tag9F12");
            codec.AddField("emvIssuerApplicationData", "Tag9F10");
            codec.AddField("emvCardholderVerificationMethodCVMResults", "Tag9F34");
            codec.AddField("emvCardholderVerificationMethodCVMList", "Tag8E");
            codec.AddField("cardData", "CardData");
        }
        
        // Creates a TransactionResponseOperaFigaroCodec for the default functionCode.
        public TransactionResponseOperaFigaroCodec() 
                : base("OPERA_RSP") {
        }
        
        // Creates a TransactionResponseOperaFigaroCodec for the given functionCode.
        public TransactionResponseOperaFigaroCodec(string functionCode)
                : base(functionCode) {
        }

        /// <summary>
        /// Returns a new TransactionResponseOperaFigaro on every call, so no object is reused
        /// between calls.
        /// </summary>
        protected override object CreateMessage() {
            return new TransactionResponseOperaFigaro();
        }
        
        /// <summary>
        /// Returns the static table itself, so every instance of this class uses the same pairs,
        /// whatever its function code.
        /// </summary>
        protected override StandardStructCodecBase GetStructCodec() {
            return _codec;
        }
    }
    /// <summary>
    /// This is a compound codec for message protocols that send different
    /// functionCodes but identical messages; the functionCode is given to
    /// the constructor and defaults to "TRANS_RSP".
    /// </summary>
    public class TransactionResponseV1Codec : StandardMessageCodecBase {
        
        /// <summary>
        /// Built once and shared by all TransactionResponseV1Codec instances. It is the larger of
        /// the two response tables.
        /// </summary>
        private static readonly StandardStructCodec<TransactionResponseV1> _codec;
        
        /// <summary>
        /// Runs once before first use. As elsewhere in this file, the field is assigned before any
        /// pair is added.
        /// </summary>
        static TransactionResponseV1Codec() {
            StandardStructCodec<TransactionResponseV1> codec;
            codec = new StandardStructCodec<TransactionResponseV1>();
            _codec = codec;
            codec.AddField("requestId", "RequestId");
            codec.AddField("accountBalance", "AccountBalance");
            // The OperaFigaro response list registers neither partialApproval nor partialAmount.
            // These two pairs exist only in this codec.
            codec.AddField("partialApproval", "PartialApproval");
            codec.AddField("partialAmount", "PartialAmount");
            codec.AddField("amount", "ApprovedAmount");
            codec.AddField("maskedCard", "MaskedCardNumber");
            codec.AddField("authCode", "ApprovalCode");
            codec.AddField("cardType", "CardTypeCode");
            codec.AddField("token", "Token");
            codec.AddField("cardExp", "ExpiryDate");
            codec.AddField("useDcc", "DccElected");
            codec.AddField("authAndCaptureOnly", "authAndCaptureOnly");
            codec.AddField("exchangeRate", "ExchangeRate");
            codec.AddField("foreignCurrency", "ForeignCurrency");
            codec.AddField("foreignCurrencyAlpha", "ForeignCurrencyAlpha");
            codec.AddField("foreignAmount", "ForeignAmount");
            codec.AddField("margin", "Margin");
            codec.AddField("merchantReferenceCode", "MerchantReferenceCode");
            codec.AddField("invoiceNumber", "CheckNumber");
            codec.AddField("sigCaptured", "SigCaptured");
            codec.AddField("entryMode", "EntryMode");
            codec.AddField("originalchipData", "OriginalChipData");
            codec.AddField("chipData", "ChipData");
            codec.AddField("signature", "Signature");
            codec.AddField("network", "Network");
            codec.AddField("requestType", "RequestType");
            codec.AddField("batchNumOrBusinessDate", "BatchNumOrBusinessDate");
            codec.AddField("formattedReceiptData", "FormattedReceiptData");
            codec.AddField("printFlag", "PrintFlag");
            codec.AddField("promptMessage", "PromptMessage");
            codec.AddField("emvAID", "emvAID");
            codec.AddField("emvTVR", "emvTVR");
            codec.AddField("emvIAD", "emvIAD");
            codec.AddField("emvTSI", "emvTSI");
            codec.AddField("emvARC", "emvARC");
            codec.AddField("tag50", "Tag50");
            // The tag pairs from here down follow one pattern: a lowercase tag first name with a
            // capital-T second name. Editing any of them touches only that single pair.
            codec.AddField("tag5F2A", "Tag5F2A");
            codec.AddField("tag5F34", "Tag5F34");
            codec.AddField("tag82", "Tag82");
            codec.AddField("tag95", "Tag95");
            codec.AddField("tag9A", "Tag9A");
            codec.AddField("tag9C", "Tag9C");
            codec.AddField("tag9F02", "Tag9F02");
            codec.AddField("tag9F03", "Tag9F03");
            codec.AddField("tag9F07", "Tag9F07");
            codec.AddField("tag9F0D", "Tag9F0D");
            codec.AddField("tag9F0E", "Tag9F0E");
            codec.AddField("tag9F0F", "Tag9F0F");
            codec.AddField("tag9F10", "Tag9F10");
            codec.AddField("tag9F12", "Tag9F12");
            codec.AddField("tag9F1A", "Tag9F1A");
            codec.AddField("tag9F26", "Tag9F26");
            codec.AddField("tag9F27", "Tag9F27");
            codec.AddField("tag9F34", "Tag9F34");
            codec.AddField("tag9F36", "Tag9F36");
            codec.AddField("tag9F37", "Tag9F37");
            codec.AddField("tagDF03", "TagDF03");
            codec.AddField("tagDF04", "TagDF04");
            codec.AddField("tagDF05", "TagDF05");
            codec.AddField("emvTagData", "EMVTagData");
            codec.AddField("nameOnCard", "NameOnCard");
            codec.AddField("cardData", "CardData");
            codec.AddField("tokenExpiration", "TokenExpiration");
            codec.AddField("avsCode", "AvsCode");
            codec.AddField("avsCodeRaw", "AvsCodeRaw");
            codec.AddField("cvCode", "CvCode");
            codec.AddField("cvCodeRaw", "CvCodeRaw");
            codec.AddField("dCCDisclaimer", "DCCDisclaimer");
            codec.AddField("cVMMethod", "CVMMethod");
            // From EncMode through TrackKsn, the first strings start with a capital letter and
            // match the second strings exactly. Elsewhere in this list, the first names are camel
            // case.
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
            codec.AddField("decision", "Decision");
            codec.AddField("errorCode", "ErrorCode");
            codec.AddField("message", "Message");
            // laneID pairs with LaneId, matching the request codecs. The OperaFigaro response list
            // has no such pair.
            codec.AddField("laneID", "LaneId");
        }
        
        // Creates a TransactionResponseV1Codec for the default functionCode.
        public TransactionResponseV1Codec() 
                : base("TRANS_RSP") {
        }
        
        // Creates a TransactionResponseV1Codec for the given functionCode.
        public TransactionResponseV1Codec(string functionCode)
                : base(functionCode) {
        }

        /// <summary>
        /// Returns a new TransactionResponseV1 each time it is called.
        /// </summary>
        protected override object CreateMessage() {
            return new TransactionResponseV1();
        }
        
        /// <summary>
        /// Hands back the shared static table, not a copy.
        /// </summary>
        protected override StandardStructCodecBase GetStructCodec() {
            return _codec;
        }
    }
}
