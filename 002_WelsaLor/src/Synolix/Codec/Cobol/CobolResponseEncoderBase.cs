using System;
using WelsaLor;

namespace Synolix.Codec.Cobol
{
    /// <summary>
    /// Base of the reply encoders. A reply starts with the message type, the decision, the message
    /// text (cut to 50) and the response code (cut to 10); a derived codec writes its body after
    /// calling the base. Used as it is, it encodes an error reply that has the header only.
    /// </summary>
    public class CobolResponseEncoderBase : CobolMessageEncoderBase
    {
        public CobolResponseEncoderBase(string messageType) : base(messageType) { }

        protected override void Encode(CobolMessageWriter w, Object message, CobolCookieData ccd)
        {
            Encode(w, (ResponseBase)message);
        }

        protected virtual void Encode(CobolMessageWriter w, ResponseBase response)
        {
            w.WriteString(CobolFields.MessageType, MessageType);
            w.WriteStringTrunc(CobolFields.DecisionCode, response.Decision);
            w.WriteStringTrunc(CobolFields.MessageText50, response.Message);
            w.WriteStringTrunc(CobolFields.ResponseCode10, response.ErrorCode);
        }
    }
}
