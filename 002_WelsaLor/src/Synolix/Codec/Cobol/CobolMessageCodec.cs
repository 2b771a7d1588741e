using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using MsrLib.Logging;

using WelsaLor;

namespace Synolix.Codec.Cobol
{
    /// <summary>
    /// Codec for the fixed-width (Cobol) format. A record starts with its 8-character message type;
    /// a request then gives the 9-digit lane id, which goes into the cookie. The decoder of a
    /// request puts the encoder of its reply into the cookie, and Encode uses it.
    /// </summary>
    public class CobolMessageCodec : IMessageCodex
    {
        /// <summary>
        /// The message type of the reply to a message that cannot be decoded; its body is the
        /// reply header only and decodes to an ErrorResponse.
        /// </summary>
        public const string ErrorMessageType = "ERROR";

        private IMsrLogger _logger;

        public IMsrLogger Logger
        {
            get { return _logger; }
            set { _logger = value; }
        }

        public CobolMessageCodec(IMsrLogger logger)
        {
            _logger = logger;
        }

        public delegate object DecodeFunc(CobolMessageCodec ctx, CobolCookieData ccd, CobolMessageReader r, string type);

        private class MessageDecoder
        {
            public readonly DecodeFunc Decode;
            /// <summary>
            /// A request carries the lane id after its message type.
            /// </summary>
            public readonly bool IsRequest;

            public MessageDecoder(DecodeFunc decode, bool isRequest)
            {
                Decode = decode;
                IsRequest = isRequest;
            }
        }

        /// <summary>
        /// Built only in the static constructor and read-only after that.
        /// </summary>
        private static readonly Dictionary<string, MessageDecoder> _decodeMap = new Dictionary<string, MessageDecoder>();

        static CobolMessageCodec()
        {
            _decodeMap.Add("TRANQ001", new MessageDecoder(TransQ001Codec.Decode, true));
            _decodeMap.Add("TRANQ003", new MessageDecoder(TranQ003Codec.Decode, true));
            _decodeMap.Add("TRANQ004", new MessageDecoder(TranQ004Codec.Decode, true));
            _decodeMap.Add("TRANA001", new MessageDecoder(TransA001Codec.Decode, false));
            _decodeMap.Add("TRANA002", new MessageDecoder(TranA002Codec.Decode, false));
            _decodeMap.Add("TRANA004", new MessageDecoder(TranA002Codec.Decode, false));
            _decodeMap.Add(ErrorMessageType, new MessageDecoder(DecodeErrorResponse, false));
        }

        private static object DecodeErrorResponse(CobolMessageCodec ctx, CobolCookieData ccd, CobolMessageReader r, string type)
        {
            var a = new ErrorResponse();
            a.Decision = r.ReadString(CobolFields.DecisionCode);
            a.Message = r.ReadString(CobolFields.MessageText50);
            a.ErrorCode = r.ReadString(CobolFields.ResponseCode10);
            return a;
        }

        /// <summary>
        /// Never throws for a message that cannot be read: an unknown message type or a field
        /// that does not parse gives an ErrorRequest, and the cookie then holds the encoder of the
        /// error reply.
        /// </summary>
        public object Decode(byte[] message, out object cookie)
        {
            var ccd = new CobolCookieData();
            cookie = ccd;
            string type = null;
            try
            {
                var r = new CobolMessageReader(Encoding.ASCII.GetString(message));
                type = r.ReadString(CobolFields.MessageType);
                MessageDecoder decoder;
                if(type == null || !_decodeMap.TryGetValue(type, out decoder))
                    return CreateErrorRequest(ccd, "Invalid message type " + type);
                if(decoder.IsRequest)
                    ccd.TerminalId = r.ReadInteger(CobolFields.TerminalId);
                return decoder.Decode(this, ccd, r, type);
            }
            catch(Exception ex)
            {
                if(Logger != null)
                    Logger.LogMessage(MsrLogLevel.Error, "Error decoding message {0}: {1}", type, ex);
                return CreateErrorRequest(ccd, ex.Message);
            }
        }

        private static ErrorRequest CreateErrorRequest(CobolCookieData ccd, string message)
        {
            ccd.Encoder = new CobolResponseEncoderBase(ErrorMessageType);
            var request = new ErrorRequest(new ErrorResponse { Decision = "E", Message = message });
            request.LaneId = ccd.TerminalId;
            request.ErrorData.LaneId = ccd.TerminalId;
            return request;
        }

        /// <summary>
        /// The error reply to a request that failed after decoding: decision E and the
        /// exception's message, in the header-only ERROR layout.
        /// </summary>
        public object CreateErrorResponse(object request, Exception ex, object cookie)
        {
            var ccd = cookie as CobolCookieData;
            if(request == null || ccd == null)
            {
                if(Logger != null)
                    Logger.LogMessage(MsrLogLevel.Debug, "CreateErrorResponse() called without a request or a CobolCookieData");
                return null;
            }
            ccd.Encoder = new CobolResponseEncoderBase(ErrorMessageType);
            return new ErrorResponse { Decision = "E", Message = ex.Message, LaneId = ccd.TerminalId };
        }

        /// <summary>
        /// Encodes with the encoder the decoder chose; a cookie that is not a CobolCookieData
        /// throws InvalidCastException.
        /// </summary>
        public void Encode(Stream dest, object message, object cookie)
        {
            var ccd = (CobolCookieData)cookie;
            ccd.Encoder.Encode(dest, message, ccd);
        }
    }
}
