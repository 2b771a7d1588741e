using System.ComponentModel;
using System.Xml.Serialization;

namespace WelsaLor
{
    [XmlRoot("showTermsResponse"), XmlType("showTermsResponse")]
    public class ShowTermsResponse : ResponseBase
    {
        [XmlElement("termsAccepted")]
        public bool termsAccepted { get; set; }

        [XmlElement("sigFormat"), DefaultValue(SignatureFormatType.unspecified)]
        public SignatureFormatType sigFormat { get; set; }

        [XmlElement("signature")]
        public string signature { get; set; }
    }
}
