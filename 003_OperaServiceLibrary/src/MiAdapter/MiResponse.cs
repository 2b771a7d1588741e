using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using WelsaLor;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.MiAdapter
{
    /// <summary>
    /// Builds the PMS reply to an MI request from the request itself (its envelope is echoed) and the
    /// POS response: the gateway's decision, reason code and message, the token, approval code and
    /// approved amount.
    /// </summary>
    internal static class MiResponse
    {
        internal static readonly Dictionary<MiType, Func<string, POSResponse, LogEntry, string>> Mapping =
            new Dictionary<MiType, Func<string, POSResponse, LogEntry, string>>
            {
                {MiType.FosseRequest, (text, posResponse, entry) => FromFosseRequest(text, posResponse, entry)},
                {MiType.FosseTokenRequest, (text, posResponse, entry) => FromFosseTokenRequest(text, posResponse, entry)},
                {MiType.FspmsRequest, (text, posResponse, entry) => FromFspmsRequest(text, posResponse, entry)},
            };

        internal static string FromPosResponse(byte[] request, POSResponse posResponse, LogEntry entry)
        {
            var text = Encoding.UTF8.GetString(request);
            var type = MiUtility.GetType(XDocument.Parse(text));

            if (Mapping.ContainsKey(type)) return Mapping[type](text, posResponse, entry);

            throw new ArgumentOutOfRangeException();
        }

        private static string TimeStamp => DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);

        private static MerchantLinkToken Token(POSResponse posResponse) =>
            string.IsNullOrEmpty(posResponse.Token)
                ? null
                : new MerchantLinkToken {Type = MiRequest.TokenType, Value = posResponse.Token};

        private static string Amount(POSResponse posResponse) =>
            posResponse.ApprovedAmount.ToString("0.00", CultureInfo.InvariantCulture);

        internal static string FromFosseRequest(string text, POSResponse posResponse, LogEntry entry)
        {
            var request = MiXmlSerializer.Deserialize<FosseRequest>(text);

            var response = new FosseResponse
            {
                VersionId = request.VersionId,
                SourceSystemId = request.SourceSystemId,
                SiteCode = request.SiteCode,
                RevenueCenter = request.RevenueCenter,
                LaneId = request.LaneId,
                PosTransactionId = request.PosTransactionId,
                TransactionResponse = new FosseTransactionResponse
                {
                    TransactionType = request.TransactionRequest?.TransactionType,
                    MerchantLinkTransactionId = posResponse.TransactionId,
                    MerchantLinkResponseTimeStamp = TimeStamp,
                    ResponseSource = posResponse.Decision,
                    MerchantLinkResponseCode = posResponse.ErrorCode,
                    MerchantLinkResponseText = posResponse.Message,
                    MerchantLinkToken = Token(posResponse),
                    AuthorizationApprovalCode = posResponse.ApprovalCode,
                    TransactionAmount = Amount(posResponse),
                    TransactionIdentifier = posResponse.RequestId,
                    MaskedCardNumber = posResponse.MaskedCardNumber,
                    CardHolderName = posResponse.NameOnCard,
                    CardExpiryDate = posResponse.ExpiryDate,
                    CardEntryMethod = posResponse.EntryMode
                }
            };

            Utilities.LogResponse(entry, response);
            return MiXmlSerializer.Serialize(response);
        }

        internal static string FromFosseTokenRequest(string text, POSResponse posResponse, LogEntry entry)
        {
            var request = MiXmlSerializer.Deserialize<FosseTokenRequest>(text);

            var response = new FosseTokenResponse
            {
                VersionId = request.VersionId,
                SourceSystemId = request.SourceSystemId,
                SiteCode = request.SiteCode,
                RevenueCenter = request.RevenueCenter,
                LaneId = request.LaneId,
                PosTransactionId = request.PosTransactionId,
                AdminResponse = new FosseAdminResponse
                {
                    MerchantLinkTransactionId = posResponse.TransactionId,
                    MerchantLinkResponseTimeStamp = TimeStamp,
                    MerchantLinkResponseCode = posResponse.ErrorCode,
                    MerchantLinkResponseText = posResponse.Message,
                    MerchantLinkToken = Token(posResponse),
                    MaskedCardNumber = posResponse.MaskedCardNumber,
                    CardHolderName = posResponse.NameOnCard,
                    CardExpiryDate = posResponse.ExpiryDate,
                    CardEntryMethod = posResponse.EntryMode,
                    TransactionIdentifier = posResponse.RequestId
                }
            };

            Utilities.LogResponse(entry, response);
            return MiXmlSerializer.Serialize(response);
        }

        internal static string FromFspmsRequest(string text, POSResponse posResponse, LogEntry entry)
        {
            var request = MiXmlSerializer.Deserialize<FspmsRequest>(text);

            // The passthrough reply carries the approval code and the approved amount (minor units)
            // in the GCS fields of the same ordinals as the request's.
            var response = new FspmsResponse
            {
                VersionId = request.VersionId,
                SourceSystemId = request.SourceSystemId,
                SiteCode = request.SiteCode,
                RevenueCenter = request.RevenueCenter,
                LaneId = request.LaneId,
                PosTransactionId = request.PosTransactionId,
                TransactionResponse = new FspmsTransactionResponse
                {
                    MerchantLinkTransactionId = posResponse.TransactionId,
                    MerchantLinkResponseTimeStamp = TimeStamp,
                    ResponseSource = posResponse.Decision,
                    MerchantLinkResponseCode = posResponse.ErrorCode,
                    MerchantLinkResponseText = posResponse.Message,
                    MerchantLinkToken = Token(posResponse),
                    RequestId = posResponse.RequestId,
                    EntryMode = posResponse.EntryMode,
                    ExpirationDate = posResponse.ExpiryDate,
                    PassthroughTransactionAuthorizationResponse = new PassthroughTransactionAuthorizationResponse
                    {
                        Type = request.TransactionRequest?.PassthroughTransactionAuthorizationRequest?.Type,
                        GcsFields = new[]
                        {
                            GcsField(FspmsAuthorizationGcsField.AuthorizationAmount,
                                decimal.ToInt64(posResponse.ApprovedAmount * 100m).ToString(CultureInfo.InvariantCulture)),
                            GcsField(FspmsAuthorizationGcsField.ApprovalCode, posResponse.ApprovalCode)
                        }
                    }
                }
            };

            Utilities.LogResponse(entry, response);
            return MiXmlSerializer.Serialize(response);
        }

        // Ordinals in the XML are one-based, as PassthroughTransactionAuthorizationRequest reads them.
        private static GcsField GcsField(FspmsAuthorizationGcsField field, string value) =>
            new GcsField {Ordinal = ((int) field + 1).ToString(CultureInfo.InvariantCulture), Value = value};
    }
}
