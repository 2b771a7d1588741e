using System.Xml.Serialization;

namespace WelsaLor.Util
{
    [XmlRoot("DeviceInfoMap")]
    public class DeviceInfoMap
    {
        [XmlArray("DeviceList")]
        [XmlArrayItem("DeviceInfo")]
        public DeviceInfo[] DeviceList { get; set; }
    }
}
