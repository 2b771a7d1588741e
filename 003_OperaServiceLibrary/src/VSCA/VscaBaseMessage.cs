/*
 * Serializes a message to XML with an XmlSerializer built for the runtime type, so each derived
 * message's own elements are written. The output has no namespace declarations and is UTF-8
 * without a byte order mark. ToXML decodes those bytes back to a string.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace OperaServiceLibrary.VSCA
{
    public abstract class VscaBaseMessage : IBaseMessage
    {
        public string ToXML(bool prettyFormat = false)
        {
            return System.Text.Encoding.UTF8.GetString(ToBytes(prettyFormat));
        }

        public byte[] ToBytes(bool prettyFormat = false)
        {
            Encoding encoding = new UTF8Encoding(false); // Note: Do not use a BOM!

            XmlSerializer xs = new XmlSerializer(GetType());
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", ""); // VSCA.xsd does not reference a XMLNS

            using (MemoryStream msXml = new MemoryStream())
            {
                XmlTextWriter msXmlWriter = new XmlTextWriter(msXml, encoding);

                if (prettyFormat)
                {
                    msXmlWriter.Formatting = Formatting.Indented;
                    // Five spaces per nesting level when pretty output is asked for.
                    msXmlWriter.Indentation = 5;
                }

                xs.Serialize(msXmlWriter, this, ns);

                return msXml.ToArray();
            }
        }
    }
}
