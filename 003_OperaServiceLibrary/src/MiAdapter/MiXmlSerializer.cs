using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace OperaServiceLibrary.MiAdapter
{
    /// <summary>
    /// Reads and writes the MI messages: no namespaces, no XML declaration, UTF-8.
    /// </summary>
    internal static class MiXmlSerializer
    {
        internal static T Deserialize<T>(string text)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var reader = new StringReader(text))
            {
                return (T) serializer.Deserialize(reader);
            }
        }

        internal static string Serialize<T>(T message)
        {
            var serializer = new XmlSerializer(typeof(T));
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, string.Empty);
            var settings = new XmlWriterSettings {OmitXmlDeclaration = true, Encoding = new UTF8Encoding(false)};
            var builder = new StringBuilder();
            using (var writer = XmlWriter.Create(builder, settings))
            {
                serializer.Serialize(writer, message, namespaces);
            }
            return builder.ToString();
        }
    }
}
