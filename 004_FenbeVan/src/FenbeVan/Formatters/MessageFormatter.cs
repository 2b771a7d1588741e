/*
 * Defines the contract shared by wire formatters: each turns a request object or raw text plus
 * metadata into bytes on a stream, and turns reply bytes back into an object while echoing a
 * readable form.
 */
using System.IO;

using Synolix.Codec;
using Synolix.Codec.Cobol;
using Synolix.Codec.Standard;

namespace FenbeVan.Formatters
{
    internal class MessageMetadata
    {
        public int LaneId;
        public string InterfaceName;
        public string TransportData;
        /// <summary>
        /// Scratch slot for a formatter; the standard formatter caches a boxed sequence number
        /// here.
        /// </summary>
        public object FormatterData;
    }

    internal delegate T FactoryFunc<T>();

    internal abstract class MessageFormatter
    {
        private readonly string Description;

        protected MessageFormatter(string description)
        {
            Description = description;
        }

        public override string ToString()
        {
            return Description;
        }

        public abstract bool IsCobolFormat { get; }

        public abstract object DecodeReply(byte[] message, TextWriter textStream);

        public abstract void EncodeRequest(Stream outputStream, object msg, TextWriter textStream, MessageMetadata meta);

        public abstract void EncodeRequest(Stream outputStream, MessageMetadata meta, string msg);
    }
}
