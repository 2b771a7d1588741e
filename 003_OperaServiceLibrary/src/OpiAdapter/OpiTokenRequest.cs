/*
 * Defines the XML shape of an OPI TokenRequest, with one card record per CardInfo entry.
 */
using System;
using System.Xml.Serialization;

namespace OperaServiceLibrary.OpiAdapter
{

    public class OpiTokenRequestCardInfo
    {
        public string Record;
        public string PAN;
        public string TransToken;
        public string ExpiryDate;
    }

    [Serializable]
    [XmlRoot(ElementName = "TokenRequest")]
    public class OpiTokenRequest
    {
        public string SequenceNo { get; set; }
        public TransType TransType { get; set; }
        public string SiteId { get; set; }
        public string IndustryCode { get; set; }
        public string ProxyInfo { get; set; }
        public string POSInfo { get; set; }
        /// <summary>
        /// XmlElement on the array writes each card as its own CardInfo element directly under
        /// TokenRequest, with no wrapping array element.
        /// </summary>
        [XmlElement("CardInfo")]
        public OpiTokenRequestCardInfo[] CardInfo { get; set; }
        public string PANType { get; set; }
        public string TokenType { get; set; }
    }
}
