/*
 * Defines the XML shape of an OPI TransactionRequest, serialized by XmlSerializer from its public
 * properties. OtherAmount is written only when it holds a value, and Clone gives a
 * member-by-member copy.
 */
using System;
using System.Xml.Serialization;

namespace OperaServiceLibrary.OpiAdapter
{
    [Serializable]
    [XmlRoot(ElementName = "TransactionRequest")]
    public class OpiRequest
    {
        public string SequenceNo { get; set; }
        public TransType TransType { get; set; }
        /// <summary>
        /// Nullable, so an unset amount stays distinct from zero.
        /// </summary>
        public int? TransAmount { get; set; }
        public CurrencyCode TransCurrency { get; set; }
        public string TransToken { get; set; }
        public IssuerId IssuerId { get; set; }
        public string PAN { get; set; }
        public string ExpiryDate { get; set; }
        public string AuthCode { get; set; }
        public string TaxAmount { get; set; }
        public string OriginalRRN { get; set; }
        public DateTime TransDateTime { get; set; }
        public DateTime OriginalTime { get; set; }
        public CardPresent CardPresent { get; set; }
        public string PartialAuthFlag { get; set; }
        public string SAF { get; set; }
        public string SiteId { get; set; }
        public string WSNo { get; set; }
        public string Operator { get; set; }
        public string GuestNo { get; set; }
        public string ChargeInfo { get; set; }
        public string IndustryCode { get; set; }
        public string LodgingCode { get; set; }
        public string RoomRate { get; set; }
        public string CheckInDate { get; set; }
        public string CheckOutDate { get; set; }
        public string ProxyInfo { get; set; }
        public string POSInfo { get; set; }
        public int? OtherAmount { get; set; }
        /// <summary>
        /// XmlSerializer calls a public ShouldSerialize method named after a property to decide
        /// whether to write it, so a null OtherAmount leaves its element out.
        /// </summary>
        public bool ShouldSerializeOtherAmount()
        {
            return OtherAmount.HasValue; // other amount should be serialized if it has a value.
        }

        /// <summary>
        /// MemberwiseClone copies shallowly, but every member is a string, enum, DateTime or
        /// nullable int, so the copy's properties can be changed without changing the source.
        /// </summary>
        public OpiRequest Clone()
        {
            return (OpiRequest)this.MemberwiseClone();
        }
        /// <summary>
        /// Set to 1 if the batch is a MIT transaction
        /// </summary>
        public string MITIndicator { get; set; }

        /// <summary>
        /// Set to 1 if the batch is a CIT transaction
        /// </summary>
        public string CITIndicator { get; set; }
    }
}
