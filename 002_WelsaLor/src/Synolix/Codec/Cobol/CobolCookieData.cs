using System;
using System.Xml.Serialization;

namespace Synolix.Codec.Cobol
{
    /// <summary>
    /// What the codec keeps between decoding a request and encoding the reply to it: the lane of
    /// the request, the transport's own data, and the encoder chosen for the reply.
    /// </summary>
    [Serializable]
    public class CobolCookieData
    {
        /// <summary>
        /// The lane id carried in the request header.
        /// </summary>
        public int TerminalId { get; set; }

        /// <summary>
        /// Used by the transport to identify the interface that received the message.
        /// </summary>
        public string InterfaceName { get; set; }

        /// <summary>
        /// Used by the transport to identify (opaquely) the sender of the message.
        /// </summary>
        public string TransportData { get; set; }

        /// <summary>
        /// The encoder of the reply; set by the decoder of the request.
        /// </summary>
        [XmlIgnore]
        public CobolMessageEncoderBase Encoder { get; set; }
    }
}
