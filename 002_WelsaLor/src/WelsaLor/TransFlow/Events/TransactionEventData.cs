using System.Xml.Serialization;

namespace WelsaLor.TransFlow.Events
{
    /// <summary>
    /// Event payload; each part is filled only for the event that carries it, the rest stay null.
    /// </summary>
    public class TransactionEventData
    {
        /// <summary>
        /// Contains information about the card, when reported while associated with a non-urgent payment request
        /// </summary>
        [XmlElement("card")]
        public CardEventData Card { get; set; }

        /// <summary>
        /// Contains information about a referral associated with a non-urgent payment request
        /// </summary>
        [XmlElement("referral")]
        public ReferralEventData Referral { get; set; }

        /// <summary>
        /// Provides a digital signature, capuring a customer's intent to affirm a transaction
        /// </summary>
        [XmlElement("signature")]
        public SignatureEventData Signature { get; set; }

        /// <summary>
        /// Contains information about the final response sent from the server
        /// </summary>
        [XmlElement("paymentResponse")]
        public PaymentResponseData PaymentResponse { get; set; }
    }
}
