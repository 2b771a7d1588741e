/*
 * Defines the XML shape of an OPI TokenResponse and its per-card CardInfo entries. The issuer can
 * be written under two element names, IssuerId and IssuerID, and each is gated by its own
 * Specified property.
 */
using System;
using System.Xml.Serialization;

namespace OperaServiceLibrary.OpiAdapter
{

    public class OpiTokenResponseCardInfo : IOpiIssuerId
    {
        public string Record;
        public string TransToken;
        public string PAN;
        public string ExpiryDate;
        /// <summary>
        /// Static, so one value governs every card info in the process, and XmlSerializer skips
        /// static fields. Only a value of true lets IssuerID be written.
        /// </summary>
        public static bool? OPIIssuerIDSpecified;

        public IssuerId IssuerId { get; set; }
        [XmlIgnore]
        public bool IssuerIdOverride { get; set; }
        [XmlIgnore]
        public bool IssuerIdSpecified
        {
            get
            {
                // IssuerIdOverride forces the IssuerId element to be written even when the value
                // is NONE.
                return IssuerId != IssuerId.NONE || this.IssuerIdOverride;
            }
        }
        /// <summary>
        /// Alias of IssuerId; reading it back sets IssuerId. It is emitted only
        /// when IssuerIDSpecified holds.
        /// </summary>
        public IssuerId IssuerID
        {
            get
            {
                return this.IssuerId;
            }
            set
            {
                this.IssuerId = value;
            }
        }
        [XmlIgnore]
        public bool IssuerIDSpecified
        {
            get
            {
                // Example: with the static flag true and IssuerIdOverride set on a NONE issuer,
                // both IssuerId and IssuerID are written. With the flag null, only IssuerId can
                // appear.
                return OPIIssuerIDSpecified == true && IssuerIdSpecified;
            }
        }
    }

    [Serializable]
    [XmlRoot(ElementName = "TokenResponse")]
    public class OpiTokenResponse
    {
        public string SequenceNo { get; set; }
        public TransType TransType { get; set; }
        public ResponseCode RespCode { get; set; }
        [XmlIgnore]
        public bool RespCodeSpecified
        {
            get
            {
                return RespCode != ResponseCode.NONE;
            }
        }
        public string RespText { get; set; }
        [XmlElement("CardInfo")]
        public OpiTokenResponseCardInfo[] CardInfo { get; set; }
    }
}
