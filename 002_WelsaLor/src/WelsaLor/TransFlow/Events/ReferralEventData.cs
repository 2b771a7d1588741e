/*
 * Describes a declined or referred payment for XML output, including the amount, a phone number
 * and a card data block.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace WelsaLor.TransFlow.Events
{
    public class ReferralEventData
    {
        /// <summary>
        /// Description attributes document the fields and do not change the XML.
        /// </summary>
        [XmlElement("type")]
        [Description("The nature of the decline (online referral or offline decline)")]
        public WelsaLor.PoiDrivers.ReferralType Type { get; set; }

        [XmlElement("tvr")]
        [Description("For EMV transactions that were declined offline, the Terminal Verification Results encoded as 10 hexadecimal digits.")]
        public string TerminalVerificationResults { get; set; }

        /// <summary>
        /// As a decimal, this is always written, as 0 when never set.
        /// </summary>
        [XmlElement("paymentAmount")]
        public decimal PaymentAmount { get; set; }

        [XmlElement("phoneNumber")]
        [Description("The phone number to call for authorization, if available")]
        public string PhoneNumber { get; set; }

        [XmlElement("cardDataBlock")]
        [Description("This holds the card datablock that an external pos program can used for their own store and forward system")]
        public string CardDataBlock { get; set; }
    }
}
