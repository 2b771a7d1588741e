/*
 * Defines the XML shape of an OPI TransactionResponse. XmlSerializer reads each XmlIgnore'd
 * {Name}Specified property to decide whether to write the matching element. As a result, enum
 * members left at NONE and nullable amounts left null are omitted, while OtherAmount uses the
 * ShouldSerialize form instead.
 */
using System;
using System.Xml.Serialization;

namespace OperaServiceLibrary.OpiAdapter
{
    [Serializable]
    [XmlRoot(ElementName = "TransactionResponse")]
    public class OpiResponse : IOpiIssuerId
    {
        public string SequenceNo { get; set; }
        public TransType TransType { get; set; }
        /// <summary>
        /// XmlIgnore keeps the flag itself out of the XML, and with no setter its value is computed
        /// from TransType alone.
        /// </summary>
        [XmlIgnore]
        public bool TransTypeSpecified
        {
            get
            {
                return TransType != TransType.NONE;
            }
        }
        public int? TransAmount { get; set; }
        [XmlIgnore]
        public bool TransAmountSpecified
        {
            get
            {
                return TransAmount != null;
            }
        }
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
        public string RRN { get; set; }
        public string OfflineFlag { get; set; }
        public string TransToken { get; set; }
        public IssuerId IssuerId { get; set; }
        [XmlIgnore]
        public bool IssuerIdSpecified
        {
            get
            {
                return IssuerId != IssuerId.NONE;
            }
        }
        public string PAN { get; set; }
        public string ExpiryDate { get; set; }
        public string AuthCode { get; set; }
        public EntryMode EntryMode { get; set; }
        [XmlIgnore]
        public bool EntryModeSpecified
        {
            get
            {
                return EntryMode != EntryMode.NONE;
            }
        }
        /// <summary>
        /// Balance is a decimal while the amounts are ints, and its element is written only when it
        /// is set.
        /// </summary>
        public decimal? Balance { get; set; }
        [XmlIgnore]
        public bool BalanceSpecified
        {
            get
            {
                return Balance != null;
            }
        }
        public string MerchantId { get; set; }
        public string TerminalId { get; set; }
        public string PrintData { get; set; }
        public string DCCIndicator { get; set; }
        public string DCCExchangeRate { get; set; }
        public string BillingAmount { get; set; }
        public string BillingCurrency { get; set; }
        public int? OtherAmount { get; set; }
        public bool ShouldSerializeOtherAmount()
        {
            return OtherAmount.HasValue; // other amount should be serialized if it has a value.
        }

        /// <summary>
        /// A shallow copy, but all members are strings, enums or nullable values, so the copy's
        /// properties can be changed independently of the source.
        /// </summary>
        public OpiResponse Clone()
        {
            return (OpiResponse)this.MemberwiseClone();
        }
    }
}
