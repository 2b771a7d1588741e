using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace OperaServiceLibrary
{
    /// <summary>
    /// Reads an XML message that may be any of several types, chosen by its root element name (the
    /// type's XmlRoot name, else its class name). The root may be in no namespace or in one of the
    /// given namespaces; the whole message is then read in that namespace. Anything else throws
    /// InvalidOperationException.
    /// </summary>
    public class MultiTypeXmlSerializer
    {
        private readonly string[] _namespaces;
        private readonly Type[] _types;
        private readonly ConcurrentDictionary<Tuple<Type, string>, XmlSerializer> _serializers =
            new ConcurrentDictionary<Tuple<Type, string>, XmlSerializer>();

        public MultiTypeXmlSerializer(Type[] types)
            : this(new string[0], types)
        {
        }

        public MultiTypeXmlSerializer(string[] namespaces, Type[] types)
        {
            _namespaces = namespaces;
            _types = types;
        }

        private static string RootName(Type type)
        {
            var root = (XmlRootAttribute)Attribute.GetCustomAttribute(type, typeof(XmlRootAttribute));
            return string.IsNullOrEmpty(root?.ElementName) ? type.Name : root.ElementName;
        }

        public object DeserializeXml(string xml)
        {
            string name, ns;
            using (var reader = XmlReader.Create(new StringReader(xml)))
            {
                reader.MoveToContent();
                name = reader.LocalName;
                ns = reader.NamespaceURI;
            }

            if (ns.Length != 0 && !_namespaces.Contains(ns))
                throw new InvalidOperationException("Unexpected namespace " + ns + " on " + name);
            var type = _types.FirstOrDefault(t => RootName(t) == name);
            if (type == null)
                throw new InvalidOperationException("Unexpected message " + name);

            var serializer = _serializers.GetOrAdd(Tuple.Create(type, ns), k => new XmlSerializer(k.Item1, k.Item2));
            using (var reader = new StringReader(xml))
            {
                return serializer.Deserialize(reader);
            }
        }
    }
}
