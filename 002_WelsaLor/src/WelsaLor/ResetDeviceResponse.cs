using System.Xml.Serialization;

namespace WelsaLor
{
    [XmlRoot("resetDeviceResponse"), XmlType("resetDeviceResponse")]
    public class ResetDeviceResponse : ResponseBase
    {
    }
}
