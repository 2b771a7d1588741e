using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace OperaServiceLibrary.VSCA
{
    /// <summary>
    /// Base for amount-carrying payment requests; it is abstract, so only derived types are
    /// deserialized.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "TRANSACTION")]
    public abstract class VscaPaymentMessage : VscaPaymentMessageBase
    {
        /// <summary>
        /// Backing store for IsManualEntry; it is overwritten on every read.
        /// </summary>
        private bool _isManuelEntry;
        #region XML Serializable

        /// <summary>
        /// Amount to charge
        /// </summary>
        [XmlElement("TRANS_AMOUNT")]
        [Category("\t1-Required Input")]
        public decimal Amount { get; set; }

        /// <summary>
        /// Manual entry flag as sent by the POS
        /// </summary>
        [XmlElement("MANUAL_ENTRY")]
        [Category("\t2-Common")]
        public string ManuelEntry { get; set; }

        /// <summary>
        /// Forces the processing of a transaction in offline mode.
        /// </summary>
        [XmlElement("FORCE_FLAG")]
        [Category("\t2-Common")]
        public string ForceFlag { get; set; }

        #endregion

        #region non-XML Serializable

        /// <summary>
        /// Indicates if the card was manually entered.
        /// </summary>
        /// <value>Manuel entry (Boolean) A string value that controls whether or not the card is manually entered, which
        ///     means that a VSP 800 will not attempt to read the card. Valid entries are:
        ///     * "true" for manually entered
        ///     * "false" for swiped card info
        ///     If this element is not included in the message, the VSP 800 ignores the card swiping requirement and routes
        ///     the transaction directly to the host
        /// </value>
        [XmlIgnore]
        public bool IsManualEntry
        {
            // Missing, empty or non-boolean MANUAL_ENTRY gives false, because TryParse sets the
            // out value to false on failure.
            get
            {
                // Only "true" or "false" parse (case-insensitive, surrounding whitespace allowed);
                // "Y" or "1" read as false.
                bool.TryParse(ManuelEntry, out _isManuelEntry);

                return _isManuelEntry;
            }
        }

        #endregion
    }
}
