namespace OperaServiceLibrary.TadaAdapter
{
    using System.Xml.Serialization;

    /// <summary>
    /// The fields of the response from the TADA service (implementation) intended to be sent upstream to the host.
    /// </summary>
    [XmlRoot("TokenDecryptResponse")]
    public class TokenDecryptResponse
    {
        /// <summary>
        /// ACCEPT only when Tardis returns reason code "100". Every other code becomes ERROR.
        /// </summary>
        [XmlElement("decision")]
        public string Decision { get; set; }

        [XmlElement("responseCode")]
        public string ResponseCode { get; set; }

        [XmlElement("referenceId")]
        public string ReferenceId { get; set; }

        [XmlElement("accountNumber")]
        public string AccountNumber { get; set; }

        /// <summary>
        /// Both expiry fields are two digits with a leading zero. The year keeps only its last two
        /// digits.
        /// </summary>
        [XmlElement("expirationMonth")]
        public string ExpirationMonth { get; set; }

        [XmlElement("expirationYear")]
        public string ExpirationYear { get; set; }

        /// <summary>
        /// Looked up from the clear account number, so it is empty when the issuer is unknown.
        /// </summary>
        [XmlElement("cardBrand")]
        public string CardBrand { get; set; }
    }
}
