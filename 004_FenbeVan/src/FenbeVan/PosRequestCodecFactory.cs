/*
 * Converts POS requests and responses between objects, text and wire data in two encodings. After
 * mapping the encoding through GetCompatEncoding, the factory returns either an XmlSerializer
 * codec over WelsaLor.POSRequest and POSResponse, or a name-value codec that delegates to
 * Formatters and Synolix.Codec.Standard; unknown encodings give null. The XML codec passes raw
 * data as strings, matching FigaroXmlTransport. The name-value codec frames requests as
 * length-prefixed byte arrays and reads replies from the positioned MemoryStream that
 * FigaroNvpTransport returns.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

using MiscUtil;
using WelsaLor;
using System.Net;

namespace FenbeVan
{
    class PosRequestCodecFactory : ITestMessageCodecFactory
    {
        public ITestRequestCodec GetRequestCodec(TestMessageCodecMeta encoding)
        {
            switch (TestMessageCodec.GetCompatEncoding(encoding.Encoding))
            {
                case "application/xml":
                    return new PosRequestXmlCodec();
                case "application/vnd.nvp":
                    return new PosRequestBareNvpCodec();
            }

            return null;
        }

        public ITestResponseCodec GetResponseCodec(TestMessageCodecMeta encoding)
        {
            switch (TestMessageCodec.GetCompatEncoding(encoding.Encoding))
            {
                case "application/xml":
                    return new PosRequestXmlCodec();
                case "application/vnd.nvp":
                    return new PosRequestBareNvpCodec();
            }

            return null;
        }
    }

    class PosRequestXmlCodec : ITestRequestCodec, ITestResponseCodec
    {
        public SerializedTestMessage SerializeMessage(string s, TestMessageCodecMeta encoding)
        {
            SerializedTestMessage stm = new SerializedTestMessage();
            stm.TextMessage = s;

            XmlSerializer xs = new XmlSerializer(typeof(WelsaLor.POSRequest));
            // Only the copy handed to the parser is trimmed; TextMessage and RawMessageData keep
            // the string as given.
            stm.ObjectMessage = (WelsaLor.POSRequest)xs.Deserialize(new StringReader(s.Trim()));

            stm.RawMessageData = s;
            // The hex dump shows the string's ASCII bytes, where characters outside ASCII become
            // '?'.
            stm.RawMessageText = TestMessageCodec.HexDump(Encoding.ASCII.GetBytes(s));
            return stm;
        }

        public SerializedTestMessage SerializeMessage(Object o, TestMessageCodecMeta encoding)
        {
            SerializedTestMessage stm = new SerializedTestMessage();
            stm.ObjectMessage = o;
            string strm;

            // Serialization always uses POSRequest; responses are only read, in
            // DeserializeResponse, as POSResponse.
            XmlSerializer xs = new XmlSerializer(typeof(WelsaLor.POSRequest));

            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", "");

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            settings.Encoding = Encoding.ASCII;
            settings.Indent = true;

            using (StringWriter sw = new StringWriter())
            {
                using (XmlWriter xw = XmlWriter.Create(sw, settings))
                {
                    xs.Serialize(xw, o, ns);
                    strm = sw.ToString();
                }
            }

            // One indented string serves as both the display text and the raw payload, so the
            // request is sent exactly as shown.
            stm.RawMessageData = stm.TextMessage = strm;
            byte[] raw = Encoding.ASCII.GetBytes(strm);
            stm.RawMessageText = TestMessageCodec.HexDump(raw);

            return stm;
        }

        /// <summary>
        /// Expects the reply string from FigaroXmlTransport. The display text is re-indented by
        /// PrettyPrintXml, while the raw data keeps the original string.
        /// </summary>
        public SerializedTestMessage DeserializeResponse(Object data, TestMessageCodecMeta encoding)
        {
            SerializedTestMessage stm = new SerializedTestMessage();
            stm.RawMessageData = data;
            string s = (string)data;

            XmlSerializer xs = new XmlSerializer(typeof(WelsaLor.POSResponse));
            stm.ObjectMessage = (WelsaLor.POSResponse)xs.Deserialize(new StringReader(s));

            stm.TextMessage = TestMessageCodec.PrettyPrintXml(s);
            stm.RawMessageText = TestMessageCodec.HexDump(Encoding.ASCII.GetBytes(s));
            return stm;
        }
    }

    class PosRequestBareNvpCodec : ITestRequestCodec, ITestResponseCodec
    {
        /// <summary>
        /// _formatter encodes POSRequest objects and decodes replies through the Synolix codecs.
        /// _textFormatter has no codecs and is used only to encode request text.
        /// </summary>
        static readonly Formatters.MessageFormatter _formatter =
            new Formatters.StandardMessageFormatter(
                "POS_REQ",
                () => new Synolix.Codec.Standard.POSRequestCodec("POS_REQ"),
                () => new Synolix.Codec.Standard.POSResponseCodec());

        static readonly Formatters.MessageFormatter _textFormatter =
            new Formatters.StandardMessageFormatter("Standard", null, null);

        /// <summary>
        /// Prefixes the body with a header whose form the formatter decides. For COBOL format, a
        /// fixed four-character tag is followed by the length as eight digits, so a 37-byte body
        /// gets "00000037". Otherwise the length is written as four big-endian bytes, so 37 becomes
        /// 00 00 00 25. FigaroNvpTransport reads these same two forms off replies.
        /// </summary>
        private void AddFraming(SerializedTestMessage stm, Formatters.MessageFormatter formatter, byte[] raw_treq)
        {
            MemoryStream ms = new MemoryStream();
            byte[] hdr;

            if (formatter.IsCobolFormat)
            {
                string header = "CBL1" + raw_treq.Length.ToString("D8");
                hdr = Encoding.ASCII.GetBytes(header);
            }
            else
            {
                hdr = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(raw_treq.Length));
            }

            ms.Write(hdr, 0, hdr.Length);
            ms.Write(raw_treq, 0, raw_treq.Length);
            byte[] all_req = ms.ToArray();

            stm.RawMessageData = all_req;
            stm.RawMessageText = TestMessageCodec.HexDump(all_req);
        }

        public SerializedTestMessage SerializeMessage(string s, TestMessageCodecMeta encoding)
        {
            SerializedTestMessage stm = new SerializedTestMessage();
            stm.TextMessage = s;

            // The metadata must already be in TransportData under "meta". A missing entry reads as
            // null, and that null is passed to the formatter.
            Formatters.MessageMetadata meta = (Formatters.MessageMetadata)encoding.TransportData["meta"];
            Formatters.MessageFormatter fmt = _textFormatter;

            string request_text = s;
            MemoryStream ms = new MemoryStream();
            fmt.EncodeRequest(ms, meta, request_text);
            byte[] raw_treq = ms.ToArray();
            AddFraming(stm, fmt, raw_treq);

            // The object view is rebuilt by parsing the unframed encoded body, so it shows what
            // will be sent rather than the input text.
            Synolix.Codec.Standard.StandardMessageData md = new Synolix.Codec.Standard.StandardMessageData();
            Synolix.Codec.Standard.StandardCodecUtil.ParseStandardMessage(raw_treq, md);
            stm.ObjectMessage = ((Synolix.Codec.Standard.StandardMessageCodecBase)new Synolix.Codec.Standard.POSRequestCodec()).Decode(md);

            return stm;
        }

        public SerializedTestMessage SerializeMessage(Object o, TestMessageCodecMeta encoding)
        {
            SerializedTestMessage stm = new SerializedTestMessage();
            stm.ObjectMessage = o;

            Formatters.MessageMetadata meta = (Formatters.MessageMetadata)encoding.TransportData["meta"];
            Formatters.MessageFormatter fmt = _formatter;

            // EncodeRequest writes the wire bytes to ms and a readable rendering to si, which
            // becomes the display text.
            StringWriter si = new StringWriter();
            MemoryStream ms = new MemoryStream();
            fmt.EncodeRequest(ms, o, si, meta);
            byte[] raw_treq = ms.ToArray();

            stm.TextMessage = si.ToString();
            AddFraming(stm, fmt, raw_treq);

            return stm;
        }

        public SerializedTestMessage DeserializeResponse(Object data, TestMessageCodecMeta encoding)
        {
            SerializedTestMessage stm = new SerializedTestMessage();
            stm.RawMessageData = data;

            // The data must be the MemoryStream from FigaroNvpTransport. ToArray ignores position,
            // so the dump covers the whole frame, header included.
            MemoryStream ms = (MemoryStream)data;
            byte[] all_rsp = ms.ToArray();
            stm.RawMessageText = TestMessageCodec.HexDump(all_rsp);

            // Read what follows the framing header.
            byte[] raw_treq = new byte[ms.Length - ms.Position];
            // One Read call is enough, because a MemoryStream returns every remaining byte
            // requested.
            ms.Read(raw_treq, 0, raw_treq.Length);

            StringWriter sw = new StringWriter();
            // Replies are always decoded with _formatter, whichever formatter built the request.
            stm.ObjectMessage = _formatter.DecodeReply(raw_treq, sw);
            stm.TextMessage = sw.ToString();

            return stm;
        }
    }
}
