using System.Xml.Serialization;

namespace WelsaLor
{
    [XmlRoot("devInfoResponse"), XmlType("devInfoResponse")]
    public class DevInfoResponse : ResponseBase
    {
        [XmlArray("attributes")]
        [XmlArrayItem("attribute")]
        public DevInfoAttribute[] attributes { get; set; }
    }
}
