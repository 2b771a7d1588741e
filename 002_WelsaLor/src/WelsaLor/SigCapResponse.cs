using System.ComponentModel;
using System.Xml.Serialization;

namespace WelsaLor
{
    [XmlRoot("sigCapResponse"), XmlType("sigCapResponse")]
    public class SigCapResponse : ResponseBase
    {
        [XmlElement("sigFormat"), DefaultValue(SignatureFormatType.unspecified)]
        public SignatureFormatType sigFormat { get; set; }

        [XmlElement("signature")]
        public string signature { get; set; }
    }
}
