using System.Xml.Serialization;

namespace WelsaLor.TransFlow.Events
{
    /// <summary>
    /// Provides a digital signature, capuring a customer's intent to affirm a transaction
    /// </summary>
    public class SignatureEventData
    {
        [XmlElement("format")]
        public SignatureFormatType SignatureFormat { get; set; }

        /// <summary>
        /// Unknown is taken as unset, so no format element is written.
        /// </summary>
        public bool ShouldSerializeSignatureFormat()
        {
            return SignatureFormat != SignatureFormatType.unspecified;
        }

        [XmlElement("signature")]
        public string Signature { get; set; }
    }
}
