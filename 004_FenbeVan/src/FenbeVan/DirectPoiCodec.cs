/*
 * Converts messages of two caller-chosen types between objects, XML text and UTF-8 bytes. The
 * factory keeps a request type and a response type. When the encoding maps to application/xml
 * through TestMessageCodec.GetCompatEncoding, it builds a DirectPoiXmlCodec bound to the matching
 * type; any other encoding yields null, so callers must check for it. Each codec method fills a
 * SerializedTestMessage with the object, a display text, the raw bytes and a hex dump of those
 * bytes.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Net.Mime;
using MiscUtil;

namespace FenbeVan
{
    class DirectPoiCodecFactory : ITestMessageCodecFactory
    {
        readonly Type _requestType;
        readonly Type _responseType;
        public DirectPoiCodecFactory(Type requestType, Type responseType)
        {
            _requestType = requestType;
            _responseType = responseType;
        }
        public ITestRequestCodec GetRequestCodec(TestMessageCodecMeta encoding)
        {
            // The compatibility mapping runs before the switch, so any encoding whose compat form
            // is application/xml also gets this codec.
            switch (TestMessageCodec.GetCompatEncoding(encoding.Encoding))
            {
                case "application/xml":
                    return new DirectPoiXmlCodec(_requestType, encoding);
                default:
                    return null;
            }
        }

        public ITestResponseCodec GetResponseCodec(TestMessageCodecMeta encoding)
        {
            switch (TestMessageCodec.GetCompatEncoding(encoding.Encoding))
            {
                case "application/xml":
                    return new DirectPoiXmlCodec(_responseType, encoding);
                default:
                    return null;
            }
        }
    }
    class DirectPoiXmlCodec : ITestRequestCodec, ITestResponseCodec
    {
        readonly Type t;

        /// <summary>
        /// The meta argument is not kept, so only the bound type decides how XML is read and
        /// written.
        /// </summary>
        public DirectPoiXmlCodec(Type t, TestMessageCodecMeta unused)
        {
            this.t = t;
        }

        /// <summary>
        /// Parses the given text as XML of the bound type, so text that does not match throws
        /// before any raw bytes are set. The raw data is the text's UTF-8 bytes, unchanged.
        /// </summary>
        public SerializedTestMessage SerializeMessage(string s, TestMessageCodecMeta encoding)
        {
            SerializedTestMessage stm = new SerializedTestMessage() { TextMessage = s };
            XmlSerializer xs = new XmlSerializer(t);
            stm.ObjectMessage = xs.Deserialize(new StringReader(s));

            byte[] raw = Encoding.UTF8.GetBytes(s);
            stm.RawMessageData = raw;
            stm.RawMessageText = TestMessageCodec.HexDump(raw);

            return stm;
        }

        /// <summary>
        /// Serializes twice: first compactly into the bytes that become the raw payload, then
        /// indented into a string for display, so the two differ only in whitespace.
        /// </summary>
        public SerializedTestMessage SerializeMessage(Object o, TestMessageCodecMeta encoding)
        {
            SerializedTestMessage stm = new SerializedTestMessage();
            stm.ObjectMessage = o;
            XmlSerializer xs = new XmlSerializer(t);

            MemoryStream ms = new MemoryStream();
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace stops XmlSerializer from adding its
            // default xsi and xsd namespace declarations to the root element.
            ns.Add("", "");

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = new UTF8Encoding(false); // don't emit the byte order mark
            settings.OmitXmlDeclaration = true;
            // Newlines inside text content are written as they are, neither entitized nor
            // normalized.
            settings.NewLineHandling = NewLineHandling.None;
            using (XmlWriter xw = XmlWriter.Create(ms, settings))
            {
                xs.Serialize(xw, o, ns);
            }

            // ToArray is read only after the writer is disposed, because disposing flushes the
            // buffered XML into the stream.
            byte[] raw = ms.ToArray();
            stm.RawMessageData = raw;
            stm.RawMessageText = TestMessageCodec.HexDump(raw);

            // Reuses the same settings with indentation turned on, so the display text keeps the
            // omitted declaration and newline handling of the payload.
            settings.Indent = true;
            StringWriter sw = new StringWriter();
            using (XmlWriter xw = XmlWriter.Create(sw, settings))
            {
                xs.Serialize(xw, o, ns);
            }
            stm.TextMessage = sw.ToString();

            return stm;
        }

        /// <summary>
        /// Expects the byte array from the transport. The bytes are parsed twice: once into an
        /// object of the bound type, and once into an XmlDocument that is rewritten indented for
        /// display. Malformed XML therefore throws at the first parse, before TextMessage is set.
        /// </summary>
        public SerializedTestMessage DeserializeResponse(Object data, TestMessageCodecMeta encoding)
        {
            byte[] raw = (byte[])data;
            SerializedTestMessage stm = new SerializedTestMessage();
            stm.RawMessageData = data;
            stm.RawMessageText = TestMessageCodec.HexDump(raw);

            XmlSerializer xs = new XmlSerializer(t);
            stm.ObjectMessage = xs.Deserialize(new MemoryStream(raw));

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Encoding.UTF8.GetString(raw));

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.OmitXmlDeclaration = true;
            StringWriter sw = new StringWriter();
            using (XmlWriter xw = XmlWriter.Create(sw, settings))
            {
                doc.WriteTo(xw);
            }
            stm.TextMessage = sw.ToString();

            return stm;
        }
    }
}
