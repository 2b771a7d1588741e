using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace WelsaLor
{
    [XmlRoot("formEntryResponse"), XmlType("formEntryResponse")]
    public class FormEntryResponse : ResponseBase
    {
        [XmlElement("data")]
        public string data { get; set; }

        /// <summary>
        /// One entry per field of a form that returns several values.
        /// </summary>
        [XmlElement("multidata")]
        public List<FormMultidataEntry> multidata { get; set; } = new List<FormMultidataEntry>();

        [XmlElement("sigFormat"), DefaultValue(SignatureFormatType.unspecified)]
        public SignatureFormatType sigFormat { get; set; }

        [XmlElement("signature")]
        public string signature { get; set; }

        /// <summary>
        /// The id of the certificate the daemon fetched for the request, if it fetched one.
        /// </summary>
        [XmlElement("certificateId")]
        public string certificateId { get; set; }
    }
}
