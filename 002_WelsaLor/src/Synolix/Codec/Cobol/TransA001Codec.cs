/*
 * Encodes and decodes the TRANA001 transaction response. Encode lets the base class write first
 * and then appends six fixed-width fields. The static Decode reads three fields from CobolFields
 * followed by those same six. TransQ001Codec.Decode installs this codec as the cookie's encoder.
 */
using WelsaLor;

namespace Synolix.Codec.Cobol
{
    public class TransA001Codec : CobolResponseEncoderBase
    {
        public TransA001Codec() : base("TRANA001") { }
        
        /// <summary>
        /// Declared widths add up to 78 (32+9+9+19+6+3). TranA002Codec repeats these six fields and
        /// appends five more.
        /// </summary>
        private static readonly CobolField RequestId = new CobolField("RequestId", 32);
        private static readonly CobolField AccountBalance = new CobolField("AccountBalance", 9);
        private static readonly CobolField ApprovedAmount = new CobolField("ApprovedAmount", 9);
        private static readonly CobolField MaskedCardNumber19 = new CobolField("MaskedCardNumber19", 19);
        private static readonly CobolField ApprovalCode = new CobolField("ApprovalCode", 6);
        private static readonly CobolField CardType3 = new CobolField("CardType3", 3);

        public static TransactionResponse Decode(CobolMessageCodec ctx, CobolCookieData ccd, CobolMessageReader r, string type)
        {
            var a = new TransactionResponse();

            a.Decision = r.ReadString(CobolFields.DecisionCode);
            a.Message = r.ReadString(CobolFields.MessageText50);
            a.ErrorCode = r.ReadString(CobolFields.ResponseCode10);
            a.RequestId = r.ReadString(RequestId);
            // The balance is read as optional and the approved amount as required.
            a.AccountBalance = r.ReadOptDecimal(AccountBalance);
            a.ApprovedAmount = r.ReadDecimal(ApprovedAmount);
            a.MaskedCardNumber = r.ReadString(MaskedCardNumber19);
            a.ApprovalCode = r.ReadString(ApprovalCode);
            // On decoding, the card type is parsed as an integer.
            a.CardTypeCode = r.ReadInteger(CardType3);

            return a;
        }

        protected override void Encode(CobolMessageWriter w, ResponseBase response)
        {
            base.Encode(w, response);
            // The cast throws InvalidCastException for any ResponseBase that is not a
            // TransactionResponse.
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
        }
    }
}
