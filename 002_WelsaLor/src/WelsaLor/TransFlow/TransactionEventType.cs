using System.Xml.Serialization;

namespace WelsaLor.TransFlow
{
    /// <summary>
    /// The event a waitEvent call returns to the POS, with the eventType name it is sent under.
    /// </summary>
    public enum TransactionEventType
    {
        [XmlEnum("compatibilityCheck")]
        CompatibilityCheck,
        [XmlEnum("paymentCard")]
        PaymentCard,
        [XmlEnum("paymentReferral")]
        PaymentReferral,
        [XmlEnum("paymentSignature")]
        PaymentSignature,
        [XmlEnum("paymentApproved")]
        PaymentApproved,
        [XmlEnum("paymentDeclined")]
        PaymentDeclined,
        [XmlEnum("selectMenuOption")]
        SelectMenuOption,
        [XmlEnum("infoCard")]
        InfoCard,
    }
}
