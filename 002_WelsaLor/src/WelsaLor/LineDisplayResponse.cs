using System.Xml.Serialization;

namespace WelsaLor
{
    [XmlRoot("lineDisplayResponse"), XmlType("lineDisplayResponse")]
    public class LineDisplayResponse : ResponseBase
    {
    }
}
