namespace OperaServiceLibrary.TadaAdapter
{
    using System.Xml.Serialization;

    /// <summary>
    /// The fields of the request sent downstream to the TADA service (implementation) that is parsed into the Tokenize 
    /// request.
    /// </summary>
    [XmlRoot("TokenDecryptRequest")]
    public class TokenDecryptRequest
    {
        [XmlElement("clientMetadata")]
        public ClientMetadata ClientMetadata { get; set; }

        [XmlElement("storeId")]
        public string StoreId { get; set; }

        [XmlElement("terminalId")]
        public string TerminalId { get; set; }

        /// <summary>
        /// Required by validation, but not sent to Tardis.
        /// </summary>
        [XmlElement("esKey")]
        public string EsKey { get; set; }

        /// <summary>
        /// Required. It is masked in logs even when credential masking is off.
        /// </summary>
        [XmlElement("token")]
        public string Token { get; set; }

        /// <summary>
        /// Optional. It is copied back unchanged into the response.
        /// </summary>
        [XmlElement("referenceId")]
        public string ReferenceId { get; set; }
    }
}
