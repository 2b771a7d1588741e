using System;
using System.IO;

namespace Synolix.Codec.Cobol
{
    /// <summary>
    /// Base of the encoders of one Cobol message type. The record starts with the message type and
    /// the lane id of the cookie; a derived codec writes its body after calling the base.
    /// </summary>
    public abstract class CobolMessageEncoderBase
    {
        private readonly string _messageType;

        protected CobolMessageEncoderBase(string messageType)
        {
            _messageType = messageType;
        }

        /// <summary>
        /// The message type written at the head of the record, such as "TRANQ001".
        /// </summary>
        public string MessageType
        {
            get { return _messageType; }
        }

        /// <summary>
        /// Encodes the message to the stream as ASCII; nothing is written when encoding fails.
        /// </summary>
        public void Encode(Stream dest, object message, CobolCookieData ccd)
        {
            var w = new CobolMessageWriter();
            Encode(w, message, ccd);
            w.WriteTo(dest);
        }

        protected virtual void Encode(CobolMessageWriter w, Object message, CobolCookieData ccd)
        {
            w.WriteString(CobolFields.MessageType, _messageType);
            w.WriteInteger(CobolFields.TerminalId, ccd.TerminalId);
        }
    }
}
