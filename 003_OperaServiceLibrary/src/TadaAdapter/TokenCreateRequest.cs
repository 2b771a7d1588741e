/*
 * XML body accepted at /TADA/TokenCreate/. TadaService deserializes it, checks required fields and
 * copies most values into a CardStor request. Required: metadata name and version, storeId,
 * terminalId, esKey and accountNumber, plus month and year unless dynExp is true.
 */
namespace OperaServiceLibrary.TadaAdapter
{
    using System.Xml.Serialization;

    /// <summary>
    /// The fields of the request sent downstream to the TADA service (implementation) that is parsed into the Tokenize 
    /// request.
    /// </summary>
    [XmlRoot("TokenCreateRequest")]
    public class TokenCreateRequest
    {
        [XmlElement("clientMetadata")]
        public ClientMetadata ClientMetadata { get; set; }

        [XmlElement("storeId")]
        public string StoreId { get; set; }

        [XmlElement("terminalId")]
        public string TerminalId { get; set; }

        [XmlElement("esKey")]
        public string EsKey { get; set; }

        [XmlElement("accountNumber")]
        public string AccountNumber { get; set; }

        [XmlElement("tokenType")]
        public string TokenType { get; set; }

        [XmlElement("expirationMonth")]
        public string ExpirationMonth { get; set; }

        [XmlElement("expirationYear")]
        public string ExpirationYear { get; set; }

        [XmlElement("dynExp")]
        public bool? DynamicExpiration { get; set; }

        /// <summary>
        /// XmlSerializer finds this method by its ShouldSerialize naming convention, so a null
        /// DynamicExpiration writes no dynExp element. An absent element leaves it null, which
        /// TadaService treats as false and sends as "N".
        /// </summary>
        public bool ShouldSerializeDynamicExpiration() => DynamicExpiration != null;

        [XmlElement("referenceTokenType")]
        public string ReferenceTokenType { get; set; }

        [XmlElement("referenceToken")]
        public string ReferenceToken { get; set; }

        /// <summary>
        /// Not copied into the CardStor request; the scrubbing serializer masks it in logs when
        /// maskPersonallyIdentifiableInfo is on.
        /// </summary>
        [XmlElement("customerId")]
        public string CustomerId { get; set; }
    }
}
