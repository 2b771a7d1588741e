/*
 * Maps a device RESPONSE document that carries card data: the three raw track strings, the account
 * number, the expiry month and year as numbers, the entry mode and POS_RECON. It extends
 * VscaResponseMessage, so the base result fields and COUNTER are read from the same RESPONSE root.
 * ExpMonth and ExpYear are int, so text in CARD_EXP_MONTH or CARD_EXP_YEAR that is not a number
 * makes XmlSerializer reject the whole document, and a missing element leaves the value at 0. The
 * Category attributes only group properties for display and do not change the XML.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace OperaServiceLibrary.VSCA
{
    [Serializable]
    [XmlRoot(ElementName = "RESPONSE")]
    public class VscaDeviceRespMessage : VscaResponseMessage
    {
        #region XML Serializable

        /// <summary>
        /// Track 1
        /// </summary>
        [XmlElement("CARD_TRACK1")]
        [Category("\t3-Card Details")]
        public string Track1 { get; set; }

        /// <summary>
        /// Track 2
        /// </summary>
        [XmlElement("CARD_TRACK2")]
        [Category("\t3-Card Details")]
        public string Track2 { get; set; }

        /// <summary>
        /// Track 3
        /// </summary>
        [XmlElement("CARD_TRACK3")]
        [Category("\t3-Card Details")]
        public string Track3 { get; set; }

        /// <summary>
        /// Account number
        /// </summary>
        [XmlElement("ACCT_NUM")]
        [Category("\t3-Card Details")]
        public string AcctNum { get; set; }

        /// <summary>
        /// Expiry month
        /// </summary>
        [XmlElement("CARD_EXP_MONTH")]
        [Category("\t3-Card Details")]
        public int ExpMonth { get; set; }

        /// <summary>
        /// Expiry year
        /// </summary>
        [XmlElement("CARD_EXP_YEAR")]
        [Category("\t3-Card Details")]
        public int ExpYear { get; set; }

        /// <summary>
        /// Mode the card was entered
        /// </summary>
        [XmlElement("CARD_ENTRY_MODE")]
        [Category("\t3-Card Details")]
        public string EntryMode { get; set; }

        /// <summary>
        /// PosRecon
        /// </summary>
        [XmlElement("POS_RECON")]
        public string PosRecon { get; set; }

        #endregion
    }
}
