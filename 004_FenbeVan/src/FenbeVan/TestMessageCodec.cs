using System;
using System.IO;
using System.Text;
using System.Xml;
using MiscUtil;

namespace FenbeVan
{
    /// <summary>
    /// Helpers shared by the codecs: encoding names, hex dumps and XML display text.
    /// </summary>
    internal static class TestMessageCodec
    {
        /// <summary>
        /// Returns the MIME type the codec factories switch on: parameters such as charset are
        /// dropped, and text/xml counts as application/xml. Other types come back as given.
        /// </summary>
        public static string GetCompatEncoding(string encoding)
        {
            if (string.IsNullOrEmpty(encoding))
                return encoding;
            string mediaType = encoding.Split(';')[0].Trim().ToLowerInvariant();
            switch (mediaType)
            {
                case "text/xml":
                    return "application/xml";
                default:
                    return mediaType;
            }
        }

        public static string HexDump(byte[] buffer)
        {
            var hd = new HexDumper(buffer);
            hd.Charset = Encoding.ASCII;
            var sw = new StringWriter();
            hd.Dump(sw);
            return sw.ToString();
        }

        public static string PrettyPrintXml(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            var settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.OmitXmlDeclaration = true;
            var sw = new StringWriter();
            using (XmlWriter xw = XmlWriter.Create(sw, settings))
            {
                doc.WriteTo(xw);
            }
            return sw.ToString();
        }
    }
}
