using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace OperaServiceLibrary.VSCA
{
    /// <summary>
    /// Session request; the int, short and bool elements must hold valid XML values or the whole
    /// message fails to deserialize.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "TRANSACTION")]
    public class VscaSessionMessage : VscaStandardMessage
    {
        #region XML Serializable

        /// <summary>
        /// Invoice used to identify transaction for the void request
        /// </summary>
        [XmlElement("INVOICE")]
        [Category("\t1-Required Input")]
        public string Invoice { get; set; }

        /// <summary>
        /// POS Store number
        /// </summary>
        [XmlElement("STORE_NUM")]
        public string StoreNum { get; set; }

        /// <summary>
        /// POS Lane number
        /// </summary>
        [XmlElement("LANE")]
        public int Lane { get; set; }

        /// <summary>
        /// POS Cashier number
        /// </summary>
        [XmlElement("CASHIER_ID")]
        public string CashierId { get; set; }

        /// <summary>
        /// POS Server ID
        /// </summary>
        [XmlElement("SERVER_ID")]
        public int ServerId { get; set; }

        /// <summary>
        /// POS Shift ID
        /// </summary>
        [XmlElement("SHIFT_ID")]
        public string ShiftId { get; set; }

        /// <summary>
        /// The table number as entered on the POS
        /// </summary>
        [XmlElement("TABLE_NUM")]
        public int TableNum { get; set; }

        /// <summary>
        /// The IP Address of the POS
        /// </summary>
        [XmlElement("POS_IP")]
        public string PosIP { get; set; }

        /// <summary>
        /// Port number of POS server
        /// </summary>
        [XmlElement("POS_PORT")]
        public string PosPort { get; set; }

        /// <summary>
        /// Today's date for the POS.
        /// </summary>
        [XmlElement("BUSINESSDATE")]
        public int BusinessDate { get; set; }

        /// <summary>
        /// Controls security for the end user to present card before or after the amount.
        /// </summary>
        [XmlElement("SWIPE_AHEAD")]
        public short SwipeAhead { get; set; }

        /// <summary>
        /// Allows the swipe/tap of a card before anything is sent to the host.
        /// </summary>
        [XmlElement("PRESWIPE_EARLYRETURN")]
        public bool PreSwipeEarlyReturn { get; set; }

        /// <summary>
        /// POS requests touchscreen status messages such as card requested, card
        /// inserted, etc.
        ///  Valid Values are true or false.
        /// </summary>
        /// <remarks>
        /// This parameter should be set to true when a touchscreen is in use.If this element is not sent in the inital session command it will default to false
        /// </remarks>
        [XmlElement("NOTIFY_SCA_EVENTS")]
        public bool NotifyScaEvents { get; set; }

        /// <summary>
        /// Used to signify an expected signature match for a transaction
        /// </summary>
        [XmlElement("PURCHASE_ID")]
        public string PurchaseId { get; set; }

        /// <summary>
        /// Request the VSCA to send a screen change event for the unit. This is required for convenience fee
        ///  processing.
        /// </summary>
        [XmlElement("SCREEN_CHANGE")]
        public bool ScreenChange { get; set; }

        /// <summary>
        /// Used to signify that the POS is in training mode
        /// </summary>
        [XmlElement("TRAINING_MODE")]
        public string TrainingMode { get; set; }

        /// <summary>
        /// The Merchant index is a number that needs to be passed to the VSCA to identify an alternative set
        /// of Store ID and/or Terminal ID.
        /// </summary>
        [XmlElement("MERCHANT_INDEX")]
        public string MerchantIndex { get; set; }

        /// <summary>
        /// NFCVAS mode - used to control how NFCVAS transactions are to be processed for NFCVAS supported
        ///  cards "Y": Allow NFCVAS transactions to be processed for all NFCVAS transactions. "N": Bypass sending
        ///  NFCVAS card transactions via NFC and force the terminal to request a customer payment card.
        /// </summary>
        [XmlElement("NFCVAS_MODE")]
        public string NfcVasMode { get; set; }

        #endregion
    }
}
