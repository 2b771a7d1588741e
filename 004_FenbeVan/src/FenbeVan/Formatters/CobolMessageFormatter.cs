/*
 * Encodes requests and decodes replies in a COBOL-style format through the Synolix Cobol codec,
 * and echoes the ASCII rendering of the bytes to a text writer. A factory given at construction
 * yields a fresh encoder for every object request. The lane, interface name and transport data
 * from the metadata reach that encoder as cookie data.
 */
using System.IO;
using System.Text;

using Synolix.Codec.Cobol;

namespace FenbeVan.Formatters
{
    internal class CobolMessageFormatter : MessageFormatter
    {
        private readonly FactoryFunc<CobolMessageEncoderBase> Factory;

        public CobolMessageFormatter(string description, FactoryFunc<CobolMessageEncoderBase> factory)
            : base(description)
        {
            Factory = factory;
        }

        public override bool IsCobolFormat
        {
            get { return true; }
        }

        /// <summary>
        /// The lane id becomes the terminal id, and the other metadata fields are passed on as they
        /// stand, nulls included.
        /// </summary>
        private CobolCookieData CreateCookieData(MessageMetadata meta)
        {
            return new CobolCookieData()
            {
                InterfaceName = meta.InterfaceName,
                TransportData = meta.TransportData,
                TerminalId = meta.LaneId,
            };
        }

        private CobolMessageEncoderBase CreateInstance()
        {
            return Factory();
        }

        /// <summary>
        /// The message is encoded into a memory buffer first, so the same bytes can be both echoed
        /// as text and written to the output stream.
        /// </summary>
        public override void EncodeRequest(Stream outputStream, object msg, TextWriter textStream, MessageMetadata meta)
        {
            var encoder = CreateInstance();
            var bufferStream = new MemoryStream();
            encoder.Encode(bufferStream, msg, CreateCookieData(meta));
            byte[] data = bufferStream.ToArray();
            textStream.Write(Encoding.ASCII.GetString(data));
            outputStream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Raw text goes out unchanged as ASCII bytes; the metadata is ignored and nothing is
        /// echoed.
        /// </summary>
        public override void EncodeRequest(Stream outputStream, MessageMetadata meta, string msg)
        {
            var data = Encoding.ASCII.GetBytes(msg);
            outputStream.Write(data, 0, data.Length);
        }

        public override object DecodeReply(byte[] message, TextWriter textStream)
        {
            textStream.Write(Encoding.ASCII.GetString(message));
            object unknownMessage;
            // Each reply gets a new codec; the unknown-message output is discarded and only the
            // decoded result is returned.
            return new CobolMessageCodec(null).Decode(message, out unknownMessage);
        }
    }
}
