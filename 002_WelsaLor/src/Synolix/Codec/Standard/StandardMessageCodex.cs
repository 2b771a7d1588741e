/*
 * Decodes incoming messages by parsing the bytes and looking up the function code in a static
 * table. Each entry pairs a request decoder with a reply encoder. Decode returns the request
 * object plus a cookie that carries the received header and the reply codec. Encode later uses
 * that cookie to write the reply. An unknown code or a parse failure does not throw; it yields an
 * ErrorRequest and an ErrorResponseCodec named by ReqToRsp. CreateErrorResponse keeps the cookie's
 * reply function code but switches the cookie to an error codec.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Diagnostics.CodeAnalysis;

using MsrLib.Logging;

using WelsaLor;

namespace Synolix.Codec.Standard
{
    public class StandardMessageCodex : IMessageCodex
    {
        private IMsrLogger _logger;

        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "These fields are set by SusannaSite code, which is known good.")]
        public IMsrLogger Logger 
        {
            get { return _logger; }
            set { _logger = value; }
        }

        [SuppressMessage("Microsoft.Security", "CA2115:ReviewSharedStateProtection", Justification = "This is the public API for multiple subscribers to this interface.")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0#", Justification = "These fields are set by SusannaSite code, which is known good.")]
        public StandardMessageCodex(IMsrLogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Pairs the codec used for an incoming message with the one used for its reply. A null
        /// Encoder means no reply codec is registered.
        /// </summary>
        private class MessageDecoder
        {
            public readonly StandardMessageCodecBase Decoder;
            public readonly StandardMessageCodecBase Encoder;

            public MessageDecoder(StandardMessageCodecBase decoder, StandardMessageCodecBase encoder)
            {
                Decoder = decoder;
                Encoder = encoder;
            }
            
            public virtual object DecodeMessage(StandardMessageData md)
            {
                return Decoder.Decode(md);
            }
        }

        /// <summary>
        /// Decoder is null here, so DecodeMessage is overridden and never touches it.
        /// </summary>
        private class InvalidMessageDecoder : MessageDecoder
        {
            public InvalidMessageDecoder(StandardMessageData smd)
                : base(null, new ErrorResponseCodec(ReqToRsp(smd.FunctionCode)))
            {
            }

            public override object DecodeMessage(StandardMessageData md)
            {
                return DecodeInvalidMessageType(md);
            }
        }

        /// <summary>
        /// Keeps the caught exception so that its message becomes the error text.
        /// </summary>
        private class FailedMessageDecoder : MessageDecoder
        {
            private readonly Exception _ex;

            public FailedMessageDecoder(StandardMessageData smd, Exception ex)
                : base(null, new ErrorResponseCodec(ReqToRsp(smd.FunctionCode)))
            {
                _ex = ex;
            }

            public override object DecodeMessage(StandardMessageData md)
            {
                return DecodeFailedMessage(md, _ex);
            }
        }

        /// <summary>
        /// Shared by all instances and filled once by the static constructor. Dictionary.Add throws
        /// on a repeated key, so each function code appears once.
        /// </summary>
        private static readonly Dictionary<string, MessageDecoder> _decodeMap = new Dictionary<string,MessageDecoder>();

        static StandardMessageCodex()
        {
            _decodeMap.Add(
                "POITRANS_REQ", 
                new MessageDecoder(
                    new TransactionRequestCodec(), 
                    new TransactionResponseCodec("POITRANS_RSP")
                )
            );
            // Response codes can be decoded, but their cookies carry a null ResponseCodec, so
            // CreateErrorResponse returns null for them.
            _decodeMap.Add(
                "POITRANS_RSP", 
                new MessageDecoder(
                    new TransactionResponseCodec("POITRANS_RSP"), 
                    null
                )
            );
            _decodeMap.Add("TRANS_REQ", 
                new MessageDecoder(
                    new TransactionRequestV1Codec(), 
                    new TransactionResponseV1Codec("TRANS_RSP")
                )
            );
            _decodeMap.Add(
                "TRANS_RSP", 
                new MessageDecoder(
                    new TransactionResponseV1Codec("TRANS_RSP"), 
                    null
                )
            );
            _decodeMap.Add(
                "POS_REQ", 
                new MessageDecoder(
                    new POSRequestCodec(), 
                    null
                )
            );
            _decodeMap.Add(
                "POS_RSP", 
                new MessageDecoder(
                    new POSResponseCodec(), 
                    null
                )
            );
            // A PING is answered with a PONG message.
            _decodeMap.Add(
                "PING", 
                new MessageDecoder(
                    new PingMessageCodec(), 
                    new PingMessageCodec("PONG")
                )
            );
            _decodeMap.Add(
                "OPERA_REQ",
                new MessageDecoder(
                    new TransactionRequestOperaFigaroCodec(),
                    new TransactionResponseOperaFigaroCodec("OPERA_RSP")
                )
            );
            _decodeMap.Add(
                "OPERA_RSP",
                new MessageDecoder(
                    new TransactionResponseOperaFigaroCodec(),
                    null
                )
            );
        }

        /// <summary>
        /// Only parsing and the table lookup are inside the try. The DecodeMessage call below is
        /// outside it, so errors thrown while decoding the arguments, such as an unknown key, reach
        /// the caller.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Just being resilient-- this code is validated against bug reports.")]
        public object Decode(byte[] message, out object cookie)
        {
            var smd = new StandardMessageData();
            MessageDecoder msgDecoder;
            try
            {
                StandardCodecUtil.ParseStandardMessage(message, smd);
                if(!_decodeMap.TryGetValue(smd.FunctionCode, out msgDecoder))
                    msgDecoder = new InvalidMessageDecoder(smd);
            }
            catch(Exception ex)
            {
                if(Logger != null)
                    Logger.LogMessage(MsrLogLevel.Error, "Error decoding message: {0}", ex);
                // smd may be only partly filled. If parsing failed before FunctionCode was set,
                // ReqToRsp passes null through as the error codec's function code.
                msgDecoder = new FailedMessageDecoder(smd, ex);
            }

            var request = msgDecoder.DecodeMessage(smd);
            var cd = new StandardCookieData();
            // HeaderData can be null after an early parse failure. The base codec then writes 28
            // spaces in its place.
            cd.HeaderData = smd.HeaderData;
            cd.ResponseCodec = msgDecoder.Encoder;
            cookie = cd;
            return request;
        }

        private static string ReqToRsp(string s)
        {
            return StandardCodecUtil.ReqToRsp(s);
        }

        private static ErrorResponse CreateErrorResponse(Exception ex)
        {
            // Every error response built here uses Decision "E" and carries the exception's
            // message.
            return new ErrorResponse { Decision = "E", Message = ex.Message };
        }

        private static ErrorRequest DecodeFailedMessage(StandardMessageData md, Exception ex)
        {
            return new ErrorRequest(CreateErrorResponse(ex));
        }

        private static MessageBase DecodeInvalidMessageType(StandardMessageData md)
        {
            return new ErrorRequest(new ErrorResponse{Decision = "E", Message = "Invalid message type " + md.FunctionCode});
        }

        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "1#", Justification = "This was generated code from the original codebase.. it was verified against known messages.")]
        public object CreateErrorResponse(object request, Exception ex, object cookie)
        {
            // Returns null, after logging at Debug level, for a null request or for a cookie that
            // is not a StandardCookieData.
            if(request == null)
            {
                if(Logger != null)
                    Logger.LogMessage(MsrLogLevel.Debug, "CreateErrorResponse() called with null request!");
                return null;
            }
            var cd = cookie as StandardCookieData;
            if(cd == null)
            {
                if(Logger != null)
                    Logger.LogMessage(MsrLogLevel.Debug, "CreateErrorResponse() called, CodecCookie is null or wrong type! ({0})", (cookie == null) ? "null" : cookie.GetType().FullName);
                return null;
            }
            // Keeps the reply's function code but switches to encoding an error body. No reply
            // is made when the registered Encoder is null, as it is for the _RSP and POS entries.
            if(cd.ResponseCodec == null)
            {
                if(Logger != null)
                    Logger.LogMessage(MsrLogLevel.Debug, "CreateErrorResponse() called, no reply codec is registered for this message.");
                return null;
            }
            // Changes the cookie itself, so the same cookie must then be passed to Encode for the
            // error body to be written.
            cd.ResponseCodec = new ErrorResponseCodec(cd.ResponseCodec.FunctionCode);
            return CreateErrorResponse(ex);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "1", Justification = "This was generated code from the original codebase.. it was verified against known messages.")]
        public void Encode(Stream dest, object message, object cookie)
        {
            // The cookie must be the StandardCookieData that Decode produced, with a non-null
            // ResponseCodec. Otherwise the cast or the call fails.
            var cd = (StandardCookieData)cookie;
            cd.ResponseCodec.Encode(dest, message, cd);
        }
    }
}
