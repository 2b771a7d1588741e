/*
 * Echo codec for transport-level ping messages: Decode keeps the raw StandardMessageData in a
 * PingMessage, and Encode writes a header and then sends those same arguments back as returns.
 * Because both entry points are overridden, these overrides do not use the struct-codec hooks
 * CreateMessage and GetStructCodec, which throw NotSupportedException.
 */
using System;
using System.IO;

namespace Synolix.Codec.Standard
{
    public class PingMessageCodec : StandardMessageCodecBase
    {
        public class PingMessage : WelsaLor.RequestBase, WelsaLor.ITransportRequest
        {
            public PingMessage() { }
            public PingMessage(StandardMessageData msgData)
            {
                MsgData = msgData;
            }
            public StandardMessageData MsgData;
            public WelsaLor.MessageBase GetResponseMessage()
            {
                // The reply shares the request's MsgData rather than copying it, so it carries the
                // same arguments.
                return (new PingMessage(this.MsgData));
            }
            public override WelsaLor.RequestType RequestType
            {
                get { return WelsaLor.RequestType.Transport; }
            }
        }


        public PingMessageCodec() { }
        public PingMessageCodec(string functionCode)
            : base(functionCode) { }


        public override object Decode(StandardMessageData md)
        {
            return new PingMessage(md);
        }

        protected override void Encode(StreamWriter w, object message, StandardCookieData cd)
        {
            WriteHeader(w, message, cd);
            // The cast is unchecked, so only a PingMessage may be passed in here.
            WriteReturns(w, ((PingMessage)message).MsgData.Arguments);
        }

        protected override object CreateMessage()
        {
            throw new NotSupportedException();
        }

        protected override StandardStructCodecBase GetStructCodec()
        {
            throw new NotSupportedException();
        }


    }
}
