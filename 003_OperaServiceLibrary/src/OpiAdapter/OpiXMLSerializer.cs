/*
 * Turns an XML string into an instance of T using a new XmlSerializer for that type; malformed XML
 * or a shape mismatch surfaces as the serializer's exception.
 */
using System.Xml.Serialization;

namespace OperaServiceLibrary.OpiAdapter
{
    static class OpiXmlSerializer
    {
        internal static T Deserialize<T>(string s)
        {
            var deserializer = new XmlSerializer(typeof(T));
            using (var sr = new System.IO.StringReader(s))
            {
                return (T)deserializer.Deserialize(sr);
            }
        }
    }
}
