using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace OperaServiceLibrary.VSCA
{
    /// <summary>
    /// Full payment response; numeric fields like TROUTD and CARD_ABBRV are numbers, so non-numeric
    /// text in them makes deserialization fail.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "RESPONSE")]
    public class VscaPaymentRespMessage : VscaResponseMessage
    {
        #region Constructor(s)

        /// <summary>
        /// Start with an empty list so an absent RECEIPT_DATA is never null.
        /// </summary>
        public VscaPaymentRespMessage()
        {
            ReceiptData = new List<VscaPaymentRespReceipt>();
        }

        #endregion

        #region XML Serializable

        /// <summary>
        /// Posted transaction ID
        /// </summary>
        [XmlElement("TROUTD")]
        [Category("\t2-Important")]
        public long TROUTD { get; set; }

        /// <summary>
        /// Reference transaction ID
        /// </summary>
        [XmlElement("CTROUTD")]
        [Category("\t2-Important")]
        public int CTROUTD { get; set; }

        /// <summary>
        /// Type of return transaction
        /// </summary>
        [XmlElement("PAYMENT_TYPE")]
        [Category("\t2-Important")]
        public string PaymentType { get; set; }

        /// <summary>
        /// Transaction Authorise code
        /// </summary>
        [XmlElement("AUTH_CODE")]
        [Category("\t2-Important")]
        public string AuthCode { get; set; }

        /// <summary>
        /// Authorised amount
        /// </summary>
        [XmlElement("APPROVED_AMOUNT")]
        [Category("\t2-Important")]
        public decimal AmountApproved { get; set; }

        /// <summary>
        /// Amount requested
        /// </summary>
        [XmlElement("ORIG_TRANS_AMOUNT")]
        [Category("\t2-Important")]
        public decimal AmountOriginal { get; set; }

        /// <summary>
        /// The requested amount to use.
        /// </summary>
        /// <remarks> For partially Auths this may be less than the Original Amount</remarks>
        [XmlElement("TRANS_AMOUNT")]
        [Category("\t2-Important")]
        public decimal Amount { get; set; }

        /// <summary>
        /// Response code from the host
        /// </summary>
        [XmlElement("RESPONSE_CODE")]
        [Category("\t2-Important")]
        public string ResponseCode { get; set; }

        /// <summary>
        /// Card brand
        /// </summary>
        [XmlElement("PAYMENT_MEDIA")]
        [Category("\t3-Card Details")]
        public string Brand { get; set; }

        /// <summary>
        /// Card brand abbreviation
        /// </summary>
        [XmlElement("CARD_ABBRV")]
        [Category("\t3-Card Details")]
        public int BrandAbbrv { get; set; }

        /// <summary>
        /// Token of the user's payment card from a previous transaction, used to identify the user
        /// </summary>
        [XmlElement("CARD_TOKEN")]
        [Category("\t3-Card Details")]
        public string Token { get; set; }

        /// <summary>
        /// Card Holder name
        /// </summary>
        [XmlElement("CARDHOLDER")]
        [Category("\t3-Card Details")]
        public string CardHolderName { get; set; }

        /// <summary>
        /// Card Account number
        /// </summary>
        [XmlElement("ACCT_NUM")]
        [Category("\t3-Card Details")]
        public string CardAcctNum { get; set; }

        /// <summary>
        /// Card expiry month
        /// </summary>
        [XmlElement("CARD_EXP_MONTH")]
        [Category("\t3-Card Details")]
        public int CardExpMonth { get; set; }

        /// <summary>
        /// Card expiry year
        /// </summary>
        [XmlElement("CARD_EXP_YEAR")]
        [Category("\t3-Card Details")]
        public int CardExpYear { get; set; }

        /// <summary>
        /// Card data cleared from PINpad for Tender 1
        /// </summary>
        [XmlElement("POS_TENDER1_DATA")]
        [Category("\t3-Card Details")]
        public string PosTender1Data { get; set; }

        /// <summary>
        /// XmlSerializer picks this up by name; null or empty tender data leaves POS_TENDER1_DATA
        /// out of the XML.
        /// </summary>
        public bool ShouldSerializePosTender1Data()
        {
            return !string.IsNullOrEmpty(PosTender1Data);
        }

        /// <summary>
        /// How the transaction was entered
        /// </summary>
        [XmlElement("CARD_ENTRY_MODE")]
        [Category("\t5-Receipt Data")]
        public string EntryMode { get; set; }

        /// <summary>
        /// Text for printing receipt
        /// </summary>
        [XmlArray("RECEIPT_DATA")]
        [XmlArrayItem("RECEIPT")]
        [Category("\t5-Receipt Data")]
        public List<VscaPaymentRespReceipt> ReceiptData { get; set; }

        /// <summary>
        /// When EMV transactions have been processed
        /// </summary>
        [XmlElement("EMV_CVM")]
        [Category("\t5-Receipt Data")]
        public string CVM { get; set; }

        /// <summary>
        /// Raw EMV Tags that came back in the response
        /// </summary>
        [XmlIgnore]
        [Category("\t5-Receipt Data")]
        public string EmvTagData { get; set; }

        /// <summary>
        /// POS assigned invoice number
        /// </summary>
        [XmlElement("INVOICE")]
        [Category("\t6-Other")]
        public string Invoice { get; set; }

        /// <summary>
        /// Ack Reference number
        /// </summary>
        [XmlElement("REFERENCE")]
        [Category("\t6-Other")]
        public int Reference { get; set; }

        /// <summary>
        /// Gratuity amount that can be specified in add tip 
        /// </summary>
        [XmlElement("TIP_AMOUNT")]
        [Category("\t6-Other")]
        public decimal AmountTip { get; set; }

        /// <summary>
        /// Result of Address Verification Service host checking
        /// </summary>
        [XmlElement("AVS_CODE")]
        [Category("\t6-Other")]
        public string AvsCode { get; set; }

        /// <summary>
        /// Result of CVV2/CVC2 host checking
        /// </summary>
        [XmlElement("CVV2_CODE")]
        [Category("\t6-Other")]
        public string Cvv2Code { get; set; }

        /// <summary>
        /// Merchant id
        /// </summary>
        [XmlElement("MERCHID")]
        [Category("\t6-Other")]
        public string MerchantID { get; set; }

        /// <summary>
        /// Processing host terminal id
        /// </summary>
        [XmlElement("TERMID")]
        [Category("\t6-Other")]
        public string TerminalID { get; set; }

        /// <summary>
        /// Transaction date
        /// </summary>
        [XmlElement("TRANS_DATE")]
        [Category("\t6-Other")]
        public string TransDate { get; set; }

        /// <summary>
        /// Transaction time
        /// </summary>
        [XmlElement("TRANS_TIME")]
        [Category("\t6-Other")]
        public string TransTime { get; set; }

        /// <summary>
        ///     Trace id - returned by host
        /// </summary>
        [XmlElement("BATCH_TRACE_ID")]
        [Category("\t6-Other")]
        public string BatchTraceID { get; set; }

        /// <summary>
        ///     Flagged
        /// </summary>
        [XmlElement("DUPLICATE_TRANSACTION")]
        [Category("\t6-Other")]
        public string DuplicateTransaction { get; set; }

        /// <summary>
        /// Base 64 encoded signature data
        /// </summary>
        [XmlElement("SIGNATUREDATA")]
        [Category("\t7-Signature")]
        public string SignatureData { get; set; }

        /// <summary>
        /// Signature mimetype: image/jpeg or image/png
        /// </summary>
        [XmlElement("MIME_TYPE")]
        [Category("\t7-Signature")]
        public string SignatureMimeType { get; set; }

        /// <summary>
        /// Transaction sequence number, a non-resettable counter
        /// </summary>
        [XmlElement("TRANS_SEQ_NUM")]
        public int TransSeqNum { get; set; }

        /// <summary>
        /// Always 1, deprecated
        /// </summary>
        [XmlElement("INTRN_SEQ_NUM")]
        public int IntrnSeqNum { get; set; }

        /// <summary>
        /// Transaction sequence number, a resettable counter
        /// </summary>
        [XmlElement("SAF_NUM")]
        public int SAFNum { get; set; }

        /// <summary>
        /// Amount still due on an partially accepted transaction
        /// </summary>
        [XmlElement("DIFF_AMOUNT_DUE")]
        public decimal AmountDue { get; set; }

        /// <summary>
        /// Cashback amount that can be specified in add tip
        /// </summary>
        [XmlElement("CASHBACK_AMNT")]
        public decimal AmountCashBack { get; set; }

        /// <summary>
        /// Remaining balance for Gift Card
        /// </summary>
        [XmlElement("AVAILABLE_BALANCE")]
        public decimal AvailableBalance { get; set; }

        /// <summary>
        /// Prepaid Or Gift card vendor code
        /// </summary>
        [XmlElement("PPCV")]
        public int PrepaidCardVendor { get; set; }

        /// <summary>
        /// Type of EBT transaction
        /// </summary>
        [XmlElement("EBT_TYPE")]
        public string EBTType { get; set; }

        #endregion
    }
}
