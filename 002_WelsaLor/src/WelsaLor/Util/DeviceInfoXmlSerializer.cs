using System.IO;
using System.Xml.Serialization;

namespace WelsaLor.Util
{
    public static class DeviceInfoXmlSerializer
    {
        private static readonly XmlSerializer __serializer = new XmlSerializer(typeof(DeviceInfoMap));

        public static string Serialize(DeviceInfoMap map)
        {
            var sw = new StringWriter();
            __serializer.Serialize(sw, map);
            return sw.ToString();
        }
    }
}
