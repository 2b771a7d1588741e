/*
 * Declares XmlSerializer shapes for pass-through messages under the TVMPT root. FspmsRequest and
 * FspmsResponse carry one authorization exchange under T and TR, and FspmsSettlementRequest and
 * FspmsSettlementResponse carry a settlement under S and SR. All four use the same root name, so
 * the caller chooses the type to deserialize into. Payload data travels as lists of GCSField
 * elements, each an ord attribute plus text, and settlements can also carry GCSRecord groups.
 * PassthroughTransactionAuthorizationRequest adds a lookup that ConstructGcsReader builds and
 * ReadGcsFiled reads; it must be built after GcsFields is filled.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WelsaLor
{
    [XmlRoot("TVMPT")]
    public class FspmsRequest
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

        [XmlElement("T")]
        public FspmsTransactionRequest TransactionRequest { get; set; }
    }

    [XmlRoot("TVMPT")]
    public class FspmsResponse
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

        [XmlElement("TR")]
        public FspmsTransactionResponse TransactionResponse { get; set; }

    }

    public class FspmsTransactionRequest
    {
        [XmlElement("Version")]
        public string VersionNumber { get; set; }

        [XmlElement("POSTS")]
        public string PosTimeStamp { get; set; }

        [XmlElement("ECD")]
        public string EncryptedCardData { get; set; }

        [XmlElement("TK")]
        public string MerchantLinkToken { get; set; }

        /// <summary>
        /// FPRequestID also appears on FspmsTransactionResponse and on each GcsRecord.
        /// </summary>
        [XmlElement("FPRequestID")]
        public string RequestId { get; set; }

        [XmlElement("PTAuthRequest")]
        public PassthroughTransactionAuthorizationRequest PassthroughTransactionAuthorizationRequest { get; set; }
    }

    public class FspmsTransactionResponse
    {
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

        [XmlElement("TK")]
        public MerchantLinkToken MerchantLinkToken { get; set; }

        [XmlElement("PTAuthResponse")]
        public PassthroughTransactionAuthorizationResponse PassthroughTransactionAuthorizationResponse { get; set; }

        [XmlElement("FPRequestID")]
        public string RequestId { get; set; }

        [XmlElement("ECD")]
        public string EcdBlock { get; set; }

        [XmlElement("ReqTK")]
        public string RequestToken { get; set; }

        [XmlElement("EntryMode")]
        public string EntryMode { get; set; }

        /// <summary>
        /// The reply's expiry arrives in a BankExp element, not the Exp element used by the Fosse
        /// messages.
        /// </summary>
        [XmlElement("BankExp")]
        public string ExpirationDate { get; set; }

        [XmlElement("EMV")]
        public string EmvData { get; set; }

        [XmlElement("IncrementValid")]
        public string IncrementValid { get; set; }

    }

    /// <summary>
    /// The settlement classes use public fields instead of properties, and XmlSerializer reads and
    /// writes both. Unlike FspmsRequest, this envelope has no Lane element.
    /// </summary>
    [XmlRoot("TVMPT")]
    public class FspmsSettlementRequest
    {
        [XmlAttribute("vid")]
        public string VersionId;

        [XmlAttribute("sys")]
        public string SourceSystemId;

        [XmlElement("Site")]
        public string SiteCode;

        [XmlElement("RevCtr")]
        public string RevenueCenter;

        [XmlElement("POSTranID")]
        public string PosTransactionId;

        [XmlElement("S")]
        public FspmsSettlementSettlementRequest SettlementSettlementRequest;
    }

    [XmlRoot("TVMPT")]
    public class FspmsSettlementResponse
    {
        [XmlAttribute("vid")]
        public string VersionId;

        [XmlAttribute("sys")]
        public string SourceSystemId;

        [XmlElement("Site")]
        public string SiteCode;

        [XmlElement("RevCtr")]
        public string RevenueCenter;

        [XmlElement("POSTranID")]
        public string PosTransactionId;

        [XmlElement("SR")]
        public FspmsSettlementSettlementResponse SettlementSettlementResponse;
    }

    public class FspmsSettlementSettlementRequest
    {
        [XmlElement("Version")]
        public string VersionNumber;

        [XmlElement("POSTS")]
        public string PosTimeStamp;

        [XmlElement("PTSettleRequest")]
        public PassthroughTransactionSettlementRequest PassthroughTransactionSettlementRequest;
    }

    public class FspmsSettlementSettlementResponse
    {
        [XmlElement("MLTranID")]
        public string MerchantLinkTransactionId;

        [XmlElement("MLTime")]
        public string MerchantLinkResponseTimeStamp;

        [XmlElement("RespSource")]
        public string ResponseSource;

        [XmlElement("MLRespCode")]
        public string MerchantLinkResponseCode;

        [XmlElement("MLRespText")]
        public string MerchantLinkResponseText;

        [XmlElement("PTSettleResponse")]
        public PassthroughTransactionSettlementResponse PassthroughTransactionSettlementResponse;
    }

    /// <summary>
    /// One ord/value pair: ord is an attribute and the value is the element text, both kept as
    /// strings, so ord "1" and ord "01" are different keys to ConstructGcsReader.
    /// </summary>
    public class GcsField
    {
        [XmlAttribute("ord")]
        public string Ordinal { get; set; }

        [XmlText]
        public string Value { get; set; }
    }

    public class GcsRecord
    {
        /// <summary>
        /// With XmlElement on an array, each GCSField is written directly under GCSRecord with no
        /// wrapping list element; the same holds for every GcsField[] in this file.
        /// </summary>
        [XmlElement("GCSField")]
        public GcsField[] GcsFields;

        [XmlElement("FPRequestID")]
        public string RequestId;
    }

    /// <summary>
    /// Becomes the single GCSRecords element, holding repeated GCSRecord children.
    /// </summary>
    public class GcsRecords
    {
        [XmlElement("GCSRecord")]
        public GcsRecord[] GcsRecord;
    }

    /// <summary>
    /// Token element whose ty attribute becomes Type and whose text becomes Value.
    /// </summary>
    public class MerchantLinkToken
    {
        [XmlAttribute("ty")]
        public string Type { get; set; }

        [XmlText]
        public string Value { get; set; }
    }

    public class PassthroughTransactionAuthorizationRequest
    {
        /// <summary>
        /// Maps each ord string to its value. Because it is private, XmlSerializer ignores it, and
        /// it is null after deserialization until ConstructGcsReader runs.
        /// </summary>
        private Dictionary<string, string> GcsFieldsForRead;

        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlElement("GCSField")]
        public GcsField[] GcsFields { get; set; }

        /// <summary>
        /// Rebuilds the lookup from the current GcsFields, reusing the dictionary if it exists.
        /// Changes made to GcsFields afterwards are not seen until this runs again.
        /// </summary>
        public void ConstructGcsReader()
        {
            if (GcsFieldsForRead == null)
            {
                GcsFieldsForRead = new Dictionary<string, string>();
            }
            else
            {
                GcsFieldsForRead.Clear();
            }

            if (GcsFields != null)
            {
                foreach (GcsField Field in GcsFields)
                {
                    // With duplicate ordinals the first field wins: ord=2 "A" followed by ord=2
                    // "B" leaves "2" mapped to "A". A field with no ord attribute has a null
                    // Ordinal, which makes ContainsKey throw ArgumentNullException.
                    if (!GcsFieldsForRead.ContainsKey(Field.Ordinal))
                    {
                        GcsFieldsForRead.Add(Field.Ordinal, Field.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Takes a zero-based index and looks up the one-based ord text: Ordinal 0 reads ord "1",
        /// and Ordinal 4 reads ord "5". Returns null when the reader was never built or no field
        /// has that ord.
        /// </summary>
        public string ReadGcsFiled(int Ordinal)
        {
            string Value = null;
            string GcsFieldOrdinal = (Ordinal + 1).ToString();

            if (GcsFieldsForRead != null && GcsFieldsForRead.ContainsKey(GcsFieldOrdinal))
            {
                Value = GcsFieldsForRead[GcsFieldOrdinal];
            }

            return Value;
        }
    }

    public class PassthroughTransactionAuthorizationResponse
    {
        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlElement("GCSField")]
        public GcsField[] GcsFields { get; set; }
    }

    /// <summary>
    /// Settlement payload: loose GCSField elements plus an optional GCSRecords block whose records
    /// each carry their own FPRequestID.
    /// </summary>
    public class PassthroughTransactionSettlementRequest
    {
        [XmlAttribute("type")]
        public string Type;

        [XmlElement("GCSField")]
        public GcsField[] GcsFields;

        [XmlElement("GCSRecords")]
        public GcsRecords GcsRecords;
    }

    public class PassthroughTransactionSettlementResponse
    {
        [XmlAttribute("type")]
        public string Type;

        [XmlElement("GCSField")]
        public GcsField[] GcsFields;
    }
}
