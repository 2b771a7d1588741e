using System.Xml.Serialization;

namespace WelsaLor.PoiDrivers
{
    /// <summary>
    /// Serialized with XmlSerializer; each public field maps to the child element named in its
    /// attribute.
    /// </summary>
    public class PaymentReferralResult
    {
        [XmlElement("status")]
        public PaymentReferralStatus Status;

        [XmlElement("approvalCode")]
        public string ApprovalCode;

        [XmlElement("approvedAmount")]
        public decimal ApprovedAmount;
    }
}
