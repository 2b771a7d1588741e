using System.IO;
using System.Text;
using System.Xml;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// An XML document parsed from a log message, with the helpers the log sinks use to pick
    /// elements out of it and to write it back as text.
    /// </summary>
    public class XmlDocumentEx : XmlDocument
    {
        private readonly bool _prettyPrint;

        public XmlDocumentEx(string xml, bool prettyPrint)
        {
            _prettyPrint = prettyPrint;
            LoadXml(xml);
        }

        /// <summary>
        /// The inner XML of the first element with the given name, or "" when there is none.
        /// </summary>
        public new string InnerXml(string elementName)
        {
            XmlNodeList nodes = GetElementsByTagName(elementName);
            return nodes.Count == 0 ? "" : nodes[0].InnerXml;
        }

        /// <summary>
        /// The document as text, indented when pretty printing was asked for.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            var settings = new XmlWriterSettings { OmitXmlDeclaration = true, Indent = _prettyPrint };
            using (XmlWriter w = XmlWriter.Create(sb, settings))
                Save(w);
            return sb.ToString();
        }

        /// <summary>
        /// Escapes plain text so it can stand as the content of an XML element.
        /// </summary>
        public static string GetInnerXml(string text)
        {
            XmlElement e = new XmlDocument().CreateElement("x");
            e.InnerText = text;
            return e.InnerXml;
        }

        public static string FileToString(string path)
        {
            return File.ReadAllText(path);
        }

        /// <summary>
        /// Returns the XML text without the nodes the XPath selects.
        /// </summary>
        public static string RemoveNode(string xml, string xpath)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            foreach (XmlNode node in doc.SelectNodes(xpath))
                node.ParentNode.RemoveChild(node);
            return doc.OuterXml;
        }
    }
}
