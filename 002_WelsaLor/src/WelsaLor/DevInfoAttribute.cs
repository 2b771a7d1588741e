using System.Xml.Serialization;
using MsrLib;

namespace WelsaLor
{
    /// <summary>
    /// One device detail: its class ("prop" for a device property, else the attribute class in
    /// lower case: "device", "configuration", "status", "diagnostics"), key and text value.
    /// </summary>
    public class DevInfoAttribute
    {
        [XmlAttribute("class")]
        public string detailClass { get; set; }

        [XmlAttribute("key")]
        public string key { get; set; }

        [XmlAttribute("value")]
        public string value { get; set; }

        public static DevInfoAttribute Convert(MsrDeviceAttribute attribute)
        {
            return new DevInfoAttribute
            {
                detailClass = attribute.Class.ToString().ToLowerInvariant(),
                key = attribute.Key,
                value = attribute.TextValue,
            };
        }
    }
}
