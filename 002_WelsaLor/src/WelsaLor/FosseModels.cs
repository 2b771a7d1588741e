/*
 * Declares XmlSerializer shapes for two message families. FosseRequest and FosseResponse share the
 * TVMGW root and carry one transaction under T and TR. FosseTokenRequest and FosseTokenResponse
 * share the TVMADM root and carry one admin exchange under A and AR. All four envelopes repeat the
 * same header: vid and sys attributes plus Site, RevCtr, Lane and POSTranID elements. Every leaf
 * value is a string, so amounts, dates and timestamps pass through as text with no parsing or
 * range checks here. Because a request and its reply share a root name, the root alone does not
 * tell them apart, and the caller must choose the type to deserialize into.
 */
using System;
using System.Xml.Serialization;

namespace WelsaLor
{
    /// <summary>
    /// Payload of the A element inside FosseTokenRequest. The at attribute selects the admin
    /// operation, and EncryptedCardData is written as an ECD element, the same name the transaction
    /// request uses.
    /// </summary>
    public class FosseAdminRequest
    {
        [XmlAttribute("at")]
        public string AdminRequestType { get; set; }

        [XmlElement("Version")]
        public string VersionNumber { get; set; }

        [XmlElement("POSTS")]
        public string PosTimeStamp { get; set; }

        [XmlElement("ECD")]
        public string EncryptedCardData { get; set; }
    }

    /// <summary>
    /// Payload of the AR element inside FosseTokenResponse. It repeats the card elements of
    /// FosseTransactionResponse (MaskedCardNumber, CardholderName, Exp, EntryMode, ECD,
    /// TransactionID) but has no tt attribute and no host response fields.
    /// </summary>
    public class FosseAdminResponse
    {
        [XmlElement("MLTranID")]
        public string MerchantLinkTransactionId { get; set; }

        [XmlElement("MLTime")]
        public string MerchantLinkResponseTimeStamp { get; set; }

        [XmlElement("MLRespCode")]
        public string MerchantLinkResponseCode { get; set; }

        [XmlElement("MLRespText")]
        public string MerchantLinkResponseText { get; set; }

        /// <summary>
        /// Unlike the request side, the response TK is an object: its ty attribute becomes
        /// MerchantLinkToken.Type and the element text becomes Value.
        /// </summary>
        [XmlElement("TK")]
        public MerchantLinkToken MerchantLinkToken { get; set; }

        [XmlElement("MaskedCardNumber")]
        public string MaskedCardNumber { get; set; }

        [XmlElement("CardholderName")]
        public string CardHolderName { get; set; }

        [XmlElement("Exp")]
        public string CardExpiryDate { get; set; }

        [XmlElement("EntryMode")]
        public string CardEntryMethod { get; set; }

        /// <summary>
        /// Requests fill the ECD element from EncryptedCardData, but here it is read into EcdBlock,
        /// so copying it into a request means moving it between differently named properties.
        /// </summary>
        [XmlElement("ECD")]
        public string EcdBlock { get; set; }

        [XmlElement("TransactionID")]
        public string TransactionIdentifier { get; set; }
    }

    /// <summary>
    /// Outgoing transaction envelope; a property left null is omitted from the serialized XML, so
    /// only the header elements that were set are written.
    /// </summary>
    [XmlRoot("TVMGW")]
    public class FosseRequest
    {
        [XmlAttribute("vid")]
        public string VersionId { get; set; }

        [XmlAttribute("sys")]
        public string SourceSystemId { get; set; }

        [XmlElement("Site")]
        public string SiteCode { get; set; }

        [XmlElement("RevCtr")]
        public string RevenueCenter { get; set; }

        [XmlElement("Lane")]
        public string LaneId { get; set; }

        [XmlElement("POSTranID")]
        public string PosTransactionId { get; set; }

        /// <summary>
        /// Serialized as the T child element; the reply carries its counterpart as TR in
        /// FosseResponse.
        /// </summary>
        [XmlElement("T")]
        public FosseTransactionRequest TransactionRequest { get; set; }
    }

    [XmlRoot("TVMGW")]
    public class FosseResponse
    {
        [XmlAttribute("vid")]
        public string VersionId { get; set; }

        [XmlAttribute("sys")]
        public string SourceSystemId { get; set; }

        [XmlElement("Site")]
        public string SiteCode { get; set; }

        [XmlElement("RevCtr")]
        public string RevenueCenter { get; set; }

        [XmlElement("Lane")]
        public string LaneId { get; set; }

        [XmlElement("POSTranID")]
        public string PosTransactionId { get; set; }

        /// <summary>
        /// TransactionResponse stays null when the reply has no TR element, as does any other
        /// property whose element is absent.
        /// </summary>
        [XmlElement("TR")]
        public FosseTransactionResponse TransactionResponse { get; set; }

    }

    public class FosseTransactionRequest
    {
        [XmlAttribute("tt")]
        public string TransactionType { get; set; }

        [XmlElement("Version")]
        public string VersionNumber { get; set; }

        [XmlElement("POSTS")]
        public string PosTimeStamp { get; set; }

        [XmlElement("LocalTranDate")]
        public string LocalPosTransactionDate { get; set; }

        [XmlElement("LocalTranTime")]
        public string LocalPosTransactionTime { get; set; }

        [XmlElement("ECD")]
        public string EncryptedCardData { get; set; }

        /// <summary>
        /// Sent as plain element text, so no ty attribute is written, whereas the reply's TK is
        /// parsed into a MerchantLinkToken object.
        /// </summary>
        [XmlElement("TK")]
        public string MerchantLinkToken { get; set; }

        [XmlElement("Exp")]
        public string ExpirationDate { get; set; }

        /// <summary>
        /// Kept as text, so the caller decides the amount format; nothing here converts or
        /// validates it.
        /// </summary>
        [XmlElement("TranAmt")]
        public string TransactionAmount { get; set; }

        [XmlElement("PDC")]
        public string PosDataCode { get; set; }

        [XmlElement("ACI")]
        public string RequestedAuthorizationCharacteristicsIndicator { get; set; }

        [XmlElement("Duration")]
        public string DurationOfStay { get; set; }

        [XmlElement("TransactionID")]
        public string TransactionIdentifier { get; set; }

        /// <summary>
        /// OrigFDMSData and Table14 appear as strings in both FosseTransactionRequest and
        /// FosseTransactionResponse, so a value received in a response can be assigned directly to
        /// a follow-up request.
        /// </summary>
        [XmlElement("OrigFDMSData")]
        public string OriginalDataElementsForSecondaryTransactionsToFdms { get; set; }

        [XmlElement("Table14")]
        public string FdmsIso8583Bitmap63Table14Data { get; set; }

        [XmlElement("PMSAccountNumber")]
        public string PmsAccountNumber { get; set; }

        [XmlElement("CheckinDate")]
        public string CheckInDate { get; set; }
    }

    public class FosseTransactionResponse
    {
        [XmlAttribute("tt")]
        public string TransactionType { get; set; }

        [XmlElement("MLTranID")]
        public string MerchantLinkTransactionId { get; set; }

        [XmlElement("MLTime")]
        public string MerchantLinkResponseTimeStamp { get; set; }

        [XmlElement("RespSource")]
        public string ResponseSource { get; set; }

        [XmlElement("MLRespCode")]
        public string MerchantLinkResponseCode { get; set; }

        [XmlElement("MLRespText")]
        public string MerchantLinkResponseText { get; set; }

        [XmlElement("HostRespCode")]
        public string HostResponseCode { get; set; }

        [XmlElement("HostRespText")]
        public string HostResponseText { get; set; }
        
        /// <summary>
        /// Parsed as a MerchantLinkToken with a ty attribute and text, while RequestToken below
        /// comes from a separate ReqTK element as plain text.
        /// </summary>
        [XmlElement("TK")]
        public MerchantLinkToken MerchantLinkToken { get; set; }

        [XmlElement("AuthCode")]
        public string AuthorizationApprovalCode { get; set; }

        [XmlElement("TranAmt")]
        public string TransactionAmount { get; set; }

        [XmlElement("TransactionID")]
        public string TransactionIdentifier { get; set; }

        [XmlElement("STAN")]
        public string SystemTraceAuditNumber { get; set; }

        [XmlElement("OrigFDMSData")]
        public string OriginalDataElementsForSecondaryTransactionsToFdms { get; set; }

        [XmlElement("Table14")]
        public string FdmsIso8583Bitmap63Table14Data { get; set; }

        [XmlElement("OrigAmexData")]
        public string OriginalDataElementsForSecondaryTransactionsToAmex { get; set; }

        [XmlElement("MaskedCardNumber")]
        public string MaskedCardNumber { get; set; }

        [XmlElement("CardholderName")]
        public string CardHolderName { get; set; }

        /// <summary>
        /// Exp is read into CardExpiryDate here but written from ExpirationDate in the request
        /// class.
        /// </summary>
        [XmlElement("Exp")]
        public string CardExpiryDate { get; set; }

        [XmlElement("EntryMode")]
        public string CardEntryMethod { get; set; }

        [XmlElement("ECD")]
        public string EcdBlock { get; set; }

        [XmlElement("ReqTK")]
        public string RequestToken { get; set; }
    }

    /// <summary>
    /// Admin envelope under the TVMADM root, with the same header elements as FosseRequest but an A
    /// child instead of T.
    /// </summary>
    [XmlRoot("TVMADM")]
    public class FosseTokenRequest
    {
        [XmlAttribute("vid")]
        public string VersionId { get; set; }

        [XmlAttribute("sys")]
        public string SourceSystemId { get; set; }
        
        [XmlElement("Site")]
        public string SiteCode { get; set; }

        [XmlElement("RevCtr")]
        public string RevenueCenter { get; set; }

        [XmlElement("Lane")]
        public string LaneId { get; set; }

        [XmlElement("POSTranID")]
        public string PosTransactionId { get; set; }

        [XmlElement("A")]
        public FosseAdminRequest AdminRequest { get; set; }
    }

    [XmlRoot("TVMADM")]
    public class FosseTokenResponse
    {
        [XmlAttribute("vid")]
        public string VersionId { get; set; }

        [XmlAttribute("sys")]
        public string SourceSystemId { get; set; }

        [XmlElement("Site")]
        public string SiteCode { get; set; }

        [XmlElement("RevCtr")]
        public string RevenueCenter { get; set; }

        [XmlElement("Lane")]
        public string LaneId { get; set; }

        [XmlElement("POSTranID")]
        public string PosTransactionId { get; set; }

        [XmlElement("AR")]
        public FosseAdminResponse AdminResponse { get; set; }
    }
}
