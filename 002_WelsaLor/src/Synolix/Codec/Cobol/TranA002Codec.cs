/*
 * Encodes and decodes the TRANA002 transaction response as fixed-width fields. Encode lets the
 * base class write first and then appends eleven fields of its own. The static Decode builds a
 * TransactionResponse by reading three fields defined in CobolFields, then the same eleven fields
 * in the same order. TranQ003Codec.Decode installs a new instance of this codec as the cookie's
 * encoder, which pairs this response layout with the TRANQ003 request.
 */
using WelsaLor;

namespace Synolix.Codec.Cobol
{
    public class TranA002Codec : CobolResponseEncoderBase
    {
        public TranA002Codec() : base("TRANA002") { }

        /// <summary>
        /// Lets a derived codec keep this field layout while passing a different message type name
        /// to the base class.
        /// </summary>
        protected TranA002Codec(string messageType) : base(messageType) { }

        /// <summary>
        /// The declared widths of these eleven fields add up to 151 (32+9+9+19+6+3+1+19+19+4+30).
        /// The first six match TransA001Codec field for field, so TRANA002 carries the TRANA001
        /// body followed by five more fields.
        /// </summary>
        private static readonly CobolField RequestId = new CobolField("RequestId", 32);
        private static readonly CobolField AccountBalance = new CobolField("AccountBalance", 9);
        private static readonly CobolField ApprovedAmount = new CobolField("ApprovedAmount", 9);
        private static readonly CobolField MaskedCardNumber19 = new CobolField("MaskedCardNumber19", 19);
        private static readonly CobolField ApprovalCode = new CobolField("ApprovalCode", 6);
        private static readonly CobolField CardType3 = new CobolField("CardType3", 3);
        private static readonly CobolField SigCaptured = new CobolField("SigCaptured", 1);
        private static readonly CobolField Reserved1 = new CobolField("Reserved1", 19);
        private static readonly CobolField Token = new CobolField("Token", 19);
        private static readonly CobolField ExpiryDate = new CobolField("ExpiryDate", 4);
        private static readonly CobolField CardIssuerName = new CobolField("cardIssuerName", 30);

        /// <summary>
        /// Reads fields in the same order that Encode writes them, the 19 reserved characters
        /// between SigCaptured and Token included.
        /// </summary>
        public static TransactionResponse Decode(CobolMessageCodec ctx, CobolCookieData ccd, CobolMessageReader r, string type)
        {
            var a = new TransactionResponse();

            a.Decision = r.ReadString(CobolFields.DecisionCode);
            a.Message = r.ReadString(CobolFields.MessageText50);
            a.ErrorCode = r.ReadString(CobolFields.ResponseCode10);
            a.RequestId = r.ReadString(RequestId);
            // The balance is read as optional while ApprovedAmount is read as required, although
            // Encode writes both with WriteDecimal.
            a.AccountBalance = r.ReadOptDecimal(AccountBalance);
            a.ApprovedAmount = r.ReadDecimal(ApprovedAmount);
            a.MaskedCardNumber = r.ReadString(MaskedCardNumber19);
            a.ApprovalCode = r.ReadString(ApprovalCode);
            a.CardTypeCode = r.ReadInteger(CardType3);
            // Only an exact 'Y' yields true; 'N', a space or a lowercase 'y' all give false.
            // Encode writes only 'Y' or 'N'.
            a.SigCaptured = r.ReadChar(SigCaptured) == 'Y';
            // The reserved slot is read and its value discarded so that the reader is positioned
            // at Token.
            r.ReadString(Reserved1);
            a.Token = r.ReadString(Token);
            a.ExpiryDate = r.ReadString(ExpiryDate);
            a.CardIssuerName = r.ReadString(CardIssuerName);

            return a;
        }

        protected override void Encode(CobolMessageWriter w, ResponseBase response)
        {
            base.Encode(w, response);
            // The cast throws InvalidCastException if a ResponseBase of any other type is passed.
            var a = (TransactionResponse)response;
            w.WriteString(RequestId, a.RequestId);
            w.WriteDecimal(AccountBalance, a.AccountBalance);
            w.WriteDecimal(ApprovedAmount, a.ApprovedAmount);
            w.WriteString(MaskedCardNumber19, a.MaskedCardNumber);
            // ApprovalCode alone goes through WriteStringTrunc; the other string fields use
            // WriteString.
            w.WriteStringTrunc(ApprovalCode, a.ApprovalCode);
            // The card type code is zero-filled to its 3 digits.
            w.WriteInteger(CardType3, a.CardTypeCode);
            w.WriteChar(SigCaptured, a.SigCaptured ? 'Y' : 'N');
            w.WriteString(Reserved1, "");
            w.WriteString(Token, a.Token);
            w.WriteString(ExpiryDate, a.ExpiryDate);
            w.WriteString(CardIssuerName, a.CardIssuerName);
        }
    }
}
