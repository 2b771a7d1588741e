using System.ComponentModel;
using System.Xml.Serialization;

namespace WelsaLor
{
    /// <summary>
    /// Direct-POI sigCap: captures a signature on the device and returns it in sigFormat.
    /// </summary>
    [XmlRoot("sigCapRequest"), XmlType("sigCapRequest")]
    public class SigCapRequest : FormEntryCommon<SigCapResponse>
    {
        public override RequestType RequestType { get { return RequestType.SigCap; } }

        [XmlElement("formId")]
        public string formId { get; set; }

        [XmlElement("prompt")]
        public string prompt { get; set; }

        [XmlElement("sigFormat"), DefaultValue(SignatureFormatType.unspecified)]
        public SignatureFormatType sigFormat { get; set; }
    }
}
