/*
 * XML shape returned for token create. TadaService builds it either locally after a failed check,
 * or from the CardStor reply. The same object is also written through the scrubbing serializer for
 * logs, where the token is masked.
 */
namespace OperaServiceLibrary.TadaAdapter
{
    using System.Xml.Serialization;
    
    /// <summary>
    /// The fields of the response from the TADA service (implementation) intended to be sent upstream to the host.
    /// </summary>
    [XmlRoot("TokenCreateResponse")]
    public class TokenCreateResponse
    {
        /// <summary>
        /// ERROR or REJECT for local failures; otherwise CardStor's decision is passed through
        /// unchanged.
        /// </summary>
        [XmlElement("decision")]
        public string Decision { get; set; }

        [XmlElement("responseCode")]
        public string ResponseCode { get; set; }

        [XmlElement("requestId")]
        public string RequestId { get; set; }

        /// <summary>
        /// Token through CardBrand are set only on ACCEPT. Null values are omitted from the XML, so
        /// local error responses carry just decision and responseCode.
        /// </summary>
        [XmlElement("token")]
        public string Token { get; set; }

        [XmlElement("tokenExpirationDate")]
        public string TokenExpirationDate { get; set; }

        [XmlElement("maskedCard")]
        public string MaskedCard { get; set; }

        [XmlElement("cardExpirationMonth")]
        public string CardExpirationMonth { get; set; }

        [XmlElement("cardExpirationYear")]
        public string CardExpirationYear { get; set; }

        [XmlElement("cardIssuerName")]
        public string CardIssuerName { get; set; }

        [XmlElement("cardBrand")]
        public string CardBrand { get; set; }
    }
}
