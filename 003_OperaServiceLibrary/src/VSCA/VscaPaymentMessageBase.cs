using System;
using System.Xml.Serialization;

namespace OperaServiceLibrary.VSCA
{
    /// <summary>
    /// Shared fields of payment requests; the serializer writes them as elements named by the
    /// XmlElement attributes, so renaming a property leaves the wire format unchanged.
    /// </summary>
    [Serializable]
    public abstract class VscaPaymentMessageBase : VscaStandardMessage
    {
        #region XML Serializable

        /// <summary>
        /// PaymentType
        /// </summary>
        [XmlElement("PAYMENT_TYPE")]
        public string PaymentType { get; set; }

        /// <summary>
        /// PaymentSubType
        /// </summary>
        [XmlElement("PAYMENT_SUBTYPE")]
        public string PaymentSubType { get; set; }

        /// <summary>
        /// PosRecon
        /// </summary>
        /// <remarks>
        /// This element is required for all host requests and responses. It is no longer required by the POS.
        /// </remarks>
        [XmlElement("POS_RECON")]
        public string PosRecon { get; set; }

        #endregion
    }
}
