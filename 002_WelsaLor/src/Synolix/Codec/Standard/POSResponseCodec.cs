/*
 * Maps a POSResponse message to and from its wire form, with "POS_RSP" as the default function
 * code. A static StandardStructCodec holds the table of wire keys and member names, and the static
 * constructor fills it once before the class is first used. Every instance returns that same table
 * from GetStructCodec, while CreateMessage supplies the empty POSResponse to fill.
 */
namespace Synolix.Codec.Standard
{
	public class POSResponseCodec: StandardMessageCodecBase
	{
		private static readonly StandardStructCodec<WelsaLor.POSResponse> _codec =
			new StandardStructCodec<WelsaLor.POSResponse>() ;

		static POSResponseCodec(){
			// Each AddField pairs a wire key (first argument) with a POSResponse member name
			// (second argument). Most keys are the member name with a lower-case first letter, so
			// a new field should follow that pattern unless the wire uses another spelling.
			_codec.AddField("requestGuid", "RequestGuid");
			_codec.AddField("transactionId", "TransactionId");
			_codec.AddField("requestId", "RequestId");
			_codec.AddField("accountType", "AccountType");
			_codec.AddField("prevRequestId", "PrevRequestId");
			_codec.AddField("accountBalance", "AccountBalance");
			_codec.AddField("approvedAmount", "ApprovedAmount");
			_codec.AddField("approvalCode", "ApprovalCode");
			_codec.AddField("token", "Token");
			_codec.AddField("maskedCardNumber", "MaskedCardNumber");
			_codec.AddField("cardType", "CardType");
			_codec.AddField("nameOnCard", "NameOnCard");
			// This key starts with a capital, "IssuerName", and is matched as written, not as
			// "issuerName".
			_codec.AddField("IssuerName", "IssuerName");
			_codec.AddField("expiryDate", "ExpiryDate");
			_codec.AddField("merchantReferenceCode", "MerchantReferenceCode");

			_codec.AddField("emvTagData", "EmvTagData");
			_codec.AddField("exchangeRate", "ExchangeRate");
			_codec.AddField("foreignCurrencyAlpha", "ForeignCurrencyAlpha");
			_codec.AddField("foreignCurrencyScale", "ForeignCurrencyScale");
			_codec.AddField("foreignCurrency", "ForeignCurrency");
			_codec.AddField("foreignAmount", "ForeignAmount");
			_codec.AddField("margin", "Margin");
			_codec.AddField("rateSource", "RateSource");
			_codec.AddField("rateLifetime", "RateLifetime");

			// The only field here registered with an explicit codec, so SignatureFormat travels as
			// the strings listed in EnumCodecs.SignatureFormatTypeCodec, such as "png" or "none".
			_codec.AddField(
				"signatureFormat",
				"SignatureFormat",
				EnumCodecs.SignatureFormatTypeCodec);
			_codec.AddField("signature", "Signature");
			_codec.AddField("tokenExpiration", "TokenExpiration");
            _codec.AddField("userData", "UserData");
			_codec.AddField("avsCode", "AvsCode");
			_codec.AddField("cvCode", "CvCode");
			_codec.AddField("avsCodeRaw", "AvsCodeRaw");
			_codec.AddField("cvCodeRaw", "CvCodeRaw");
			// Key and member differ by more than the case of the first letter: "dccAccepted" feeds
			// DCCAccepted.
			_codec.AddField("dccAccepted", "DCCAccepted");
            _codec.AddField("entryMode", "EntryMode");
			_codec.AddField("allowPartial", "AllowPartial");

            _codec.AddField("network", "Network");
			_codec.AddField("networkProgramId", "NetworkProgramId");
			// These keys match their member names exactly, including the lower-case "emv" prefix.
			_codec.AddField("emvAID", "emvAID");
			_codec.AddField("emvTVR", "emvTVR");
			_codec.AddField("emvIAD", "emvIAD");
			_codec.AddField("emvTSI", "emvTSI");
			_codec.AddField("emvARC", "emvARC");
			_codec.AddField("chipData", "ChipData");
			_codec.AddField("sigData", "SigData");

			// Keys of the form tagXXXX map to members named TagXXXX, with the suffix copied
			// unchanged.
			_codec.AddField("tag50", "Tag50");
			_codec.AddField("tag5F2A", "Tag5F2A");
			_codec.AddField("tag5F34", "Tag5F34");
			_codec.AddField("tag82", "Tag82");
			_codec.AddField("tag95", "Tag95");
			_codec.AddField("tag9A", "Tag9A");
			_codec.AddField("tag9C", "Tag9C");
			_codec.AddField("tag9F02", "Tag9F02");
			_codec.AddField("tag9F03", "Tag9F03");
			_codec.AddField("tag9F07", "Tag9F07");
			_codec.AddField("tag9F0D", "Tag9F0D");
			_codec.AddField("tag9F0E", "Tag9F0E");
			_codec.AddField("tag9F0F", "Tag9F0F");
			_codec.AddField("tag9F10", "Tag9F10");
			_codec.AddField("tag9F12", "Tag9F12");
			_codec.AddField("tag9F1A", "Tag9F1A");
			_codec.AddField("tag9F26", "Tag9F26");
			_codec.AddField("tag9F27", "Tag9F27");
			_codec.AddField("tag9F34", "Tag9F34");
			_codec.AddField("tag9F36", "Tag9F36");
			_codec.AddField("tag9F37", "Tag9F37");
			_codec.AddField("tagDF03", "TagDF03");
			_codec.AddField("tagDF04", "TagDF04");
			_codec.AddField("tagDF05", "TagDF05");

			_codec.AddField("dCCDisclaimer", "DCCDisclaimer");
			_codec.AddField("cVMMethod", "CVMMethod");

			// Keys in this group start with capitals and are identical to their member names.
			_codec.AddField("EncMode", "EncMode");
			_codec.AddField("MsrType", "MsrType");
			_codec.AddField("Track1", "Track1");
			_codec.AddField("Track1e", "Track1e");
			_codec.AddField("Track1m", "Track1m");
			_codec.AddField("Track1len", "Track1len");
			_codec.AddField("Track2", "Track2");
			_codec.AddField("Track2e", "Track2e");
			_codec.AddField("Track2m", "Track2m");
			_codec.AddField("Track2len", "Track2len");
			_codec.AddField("Tracke", "Tracke");
			_codec.AddField("TrackKsn", "TrackKsn");

			_codec.AddField("receiptText", "ReceiptText");
			_codec.AddField("pinVerified", "PinVerified");
			_codec.AddField("deviceVerified", "DeviceVerified");
			// The key "sigRequired" is shorter than its member, SignatureRequired.
			_codec.AddField("sigRequired", "SignatureRequired");

			_codec.AddField("tipAmount", "TipAmount");
			_codec.AddField("cashBackAmount", "CashBackAmount");
			// These four members also appear in ErrorResponseCodec's table, but the lane key is
			// cased differently there.
			_codec.AddField("decision", "Decision");
			_codec.AddField("errorCode", "ErrorCode");
			_codec.AddField("message", "Message");
			_codec.AddField("laneId", "LaneId");
			_codec.AddField("reconciliationId", "ReconciliationId");

			// Check fields; each key is the member name with a lower-case first letter.
			_codec.AddField("checkTransactionStatus", "CheckTransactionStatus");
			_codec.AddField("checkTraceId", "CheckTraceId");
			_codec.AddField("checkApprovalCode", "CheckApprovalCode");
			_codec.AddField("checkNumber", "CheckNumber");
			_codec.AddField("checkReturnFee", "CheckReturnFee");
			_codec.AddField("checkReturnNote", "CheckReturnNote");
			_codec.AddField("checkTerminalId", "CheckTerminalId");
			_codec.AddField("checkMerchantId", "CheckMerchantId");
			_codec.AddField("checkDenialRecordNumber", "CheckDenialRecordNumber");

            _codec.AddField("receiptCulture", "ReceiptCulture");
            _codec.AddField("donationAmount", "DonationAmount");
            _codec.AddField("donationProvider", "DonationProvider");
            _codec.AddField("donationCharityMerchantNumber", "DonationCharityMerchantNumber");
        }

        public POSResponseCodec()
			: base("POS_RSP")
		{
		}

        public POSResponseCodec(string functionCode)
			: base(functionCode )
		{
		}

		/// <summary>
		/// Returns a new empty POSResponse on each call, so decoded messages never share an
		/// instance.
		/// </summary>
		protected override object CreateMessage() {
			return new WelsaLor.POSResponse();
		}

		protected override StandardStructCodecBase GetStructCodec() {
			return _codec;
		}
	}
}
