/*
 * Turns the XML body of an MI request into a POSRequest. ToPosRequest asks MiUtility.GetType which
 * of three message types the body is and dispatches through Mapping to the matching converter.
 * Each converter deserializes its type, logs it to the given LogEntry and copies its fields onto a
 * new POSRequest, filling fixed values from the constants here. The Fosse and Fspms authorization
 * converters share the same rules for detecting refunds and voids and for deciding when the
 * generic token type is set. Fspms reads most values from positional GCS fields and scales its
 * amounts from hundredths.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;
using WelsaLor;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.MiAdapter
{
    internal static class MiRequest
    {
        /// <summary>
        /// These constants are copied into the POSRequests built here. TokenType is always used for
        /// token requests, and for authorizations only when the generic-token rule below applies.
        /// </summary>
        internal static readonly string ClientEnvironment = "MI";
        internal static readonly string IndustryType = "Hotel";
        internal static readonly string MerchantLinkToken = "mltoken";
        internal static readonly string TerminalId = "1";
        internal static readonly string TokenType = "99";

        /// <summary>
        /// Keys are the values MiUtility.GetType returns; a new message type needs an entry here,
        /// or ToPosRequest throws.
        /// </summary>
        internal static readonly Dictionary<MiType, Func<string, LogEntry, POSRequest>> Mapping =
            new Dictionary<MiType, Func<string, LogEntry, POSRequest>>
            {
                {MiType.FosseRequest, (text, entry) => FromFosseRequest(text, entry)},
                {MiType.FosseTokenRequest, (text, entry) => FromFosseTokenRequest(text, entry)},
                {MiType.FspmsRequest, (text, entry) => FromFspmsRequest(text, entry)},
            };

        internal static readonly string RefundRequestType = "refund";
        internal static readonly string VoidRequestType = "void";

        internal static POSRequest ToPosRequest(byte[] request, LogEntry entry)
        {
            var text = Encoding.UTF8.GetString(request);
            // The body must be well-formed XML; XDocument.Parse throws otherwise, before any type
            // check happens.
            var type = MiUtility.GetType(XDocument.Parse(text));

            if (Mapping.ContainsKey(type)) return Mapping[type](text, entry);

            // A type with no converter in Mapping ends here with ArgumentOutOfRangeException
            // rather than returning a null request.
            throw new ArgumentOutOfRangeException();
        }

        internal static POSRequest FromFosseRequest(string text, LogEntry entry)
        {
            var request = MiXmlSerializer.Deserialize<FosseRequest>(text);

            Utilities.LogRequest(entry, request);

            // Both checks lower-case the type first, so "Refund" and "REFUND" also match; a type
            // that is neither refund nor void gives SingleShotAuthorization below.
            var requestIsRefund = request.TransactionRequest.TransactionType.ToLower() == RefundRequestType;
            var requestIsVoid = request.TransactionRequest.TransactionType.ToLower() == VoidRequestType;

            var mltokenIsValid = !string.IsNullOrWhiteSpace(request.TransactionRequest.MerchantLinkToken) &&
                                 (request.TransactionRequest.MerchantLinkToken.StartsWith("8") ||
                                  request.TransactionRequest.MerchantLinkToken.StartsWith("9"));
            // A missing identifier also decides below whether the token and expiry date are sent
            // as card number and expiry date.
            var emptyTransactionIdentifier = request.TransactionRequest.TransactionIdentifier == null;
            // && binds tighter than ||, so this reads as (a valid token starting with "8") or (no
            // transaction identifier and no valid token). For example, token "8123" gives true and
            // "9123" gives false; a blank token with no identifier gives true, while a blank token
            // with an identifier gives false.
            var shouldUseGenericTokenType = mltokenIsValid &&
                                            request.TransactionRequest.MerchantLinkToken.StartsWith("8") ||
                                            emptyTransactionIdentifier && !mltokenIsValid;

            // Each optional text field stays null when absent. When present, it is parsed with the
            // current culture, so malformed text throws instead of being skipped.
            var chargeAmount = request.TransactionRequest.TransactionAmount == null
                ? (decimal?) null
                : decimal.Parse(request.TransactionRequest.TransactionAmount);

            var checkInDate = request.TransactionRequest.CheckInDate == null
                ? (DateTime?) null
                : DateTime.Parse(request.TransactionRequest.CheckInDate);

            var durationOfStay = request.TransactionRequest.DurationOfStay == null
                ? (int?) null
                : int.Parse(request.TransactionRequest.DurationOfStay);

            
            // The folio number doubles as the switch for hotel data: without it, IndustryType
            // stays null.
            var industryType = request.TransactionRequest.PmsAccountNumber != null ? IndustryType : null;

            // Check-out is derived only when both check-in and stay length are present; for
            // example, a stay of 3 gives a date 3 days after check-in. If either is missing,
            // check-out stays null.
            var checkOutDate = checkInDate.HasValue && durationOfStay.HasValue
                ? checkInDate.Value.AddDays(durationOfStay.Value)
                : (DateTime?) null;

            // Both dates are sent as yyyyMMdd, and InvoiceNumber falls back to PosTransactionId
            // when there is no folio number.
            return new POSRequest
            {
                CardDataBlockString = request.TransactionRequest.EncryptedCardData,
                CardNumber = emptyTransactionIdentifier ? request.TransactionRequest.MerchantLinkToken : null,
                //if we use a mltoken the format will determine CardType 
                CardType = null,
                ChargeAmount = chargeAmount,
                ClientEnvironment = ClientEnvironment,
                ClientVersion = request.TransactionRequest.VersionNumber,
                ExpiryDate = emptyTransactionIdentifier ? request.TransactionRequest.ExpirationDate : null,
                Hotel_CheckInDate = checkInDate.HasValue ? $"{checkInDate:yyyyMMdd}" : null,
                Hotel_CheckOutDate = checkOutDate.HasValue ? $"{checkOutDate:yyyyMMdd}" : null,
                Hotel_FolioNumber = request.TransactionRequest.PmsAccountNumber,
                IndustryType = industryType,
                InvoiceNumber = request.TransactionRequest.PmsAccountNumber ?? request.PosTransactionId,
                MerchantReferenceCode = request.PosTransactionId,
                PaymentDate = request.TransactionRequest.PosTimeStamp,
                RequestId = request.TransactionRequest.TransactionIdentifier,
                RequestType = requestIsRefund
                    ? POSRequestType.CollectionWithoutAuthorization
                    : requestIsVoid
                        ? POSRequestType.ReturnWithoutAuthorization
                        : POSRequestType.SingleShotAuthorization,
                SafMode = PosRequestSafMode.No,
                StoreId = request.SiteCode,
                TerminalId = TerminalId,
                TokenType = shouldUseGenericTokenType ? TokenType : null,
                //if we use a mltoken that's in range, we reset the token type 
                WorkstationId = request.LaneId
            };
        }

        internal static POSRequest FromFosseTokenRequest(string text, LogEntry entry)
        {
            var request = MiXmlSerializer.Deserialize<FosseTokenRequest>(text);

            Utilities.LogRequest(entry, request);

            // A token request always asks for the generic token type and carries no amount, dates
            // or card number.
            return new POSRequest
            {
                CardDataBlockString = request.AdminRequest.EncryptedCardData,
                ClientEnvironment = ClientEnvironment,
                ClientVersion = request.AdminRequest.VersionNumber,
                InvoiceNumber = request.PosTransactionId,
                MerchantReferenceCode = request.PosTransactionId,
                RequestType = POSRequestType.Token,
                SafMode = PosRequestSafMode.No,
                StoreId = request.SiteCode,
                TerminalId = TerminalId,
                TokenType = TokenType,
                WorkstationId = request.LaneId
            };
        }

        internal static POSRequest FromFspmsRequest(string text, LogEntry entry)
        {
            var request = MiXmlSerializer.Deserialize<FspmsRequest>(text);

            // Reads one GCS field by its enum position. Any exception from the read yields null,
            // so every field is treated as optional.
            string GcsField(FspmsAuthorizationGcsField field)
            {
                try
                {
                    return request.TransactionRequest.PassthroughTransactionAuthorizationRequest.ReadGcsFiled((int) field);
                }
                catch
                {
                    return null;
                }
            }

            Utilities.LogRequest(entry, request);

            // Every GcsField call below comes after this step.
            request.TransactionRequest.PassthroughTransactionAuthorizationRequest.ConstructGcsReader();

            var requestIsRefund = request.TransactionRequest.PassthroughTransactionAuthorizationRequest.Type.ToLower() ==
                                  RefundRequestType;
            var requestIsVoid = request.TransactionRequest.PassthroughTransactionAuthorizationRequest.Type.ToLower() ==
                                VoidRequestType;

            var mltokenIsValid = !string.IsNullOrWhiteSpace(request.TransactionRequest.MerchantLinkToken) &&
                                 (request.TransactionRequest.MerchantLinkToken.StartsWith("8") ||
                                  request.TransactionRequest.MerchantLinkToken.StartsWith("9"));
            // Here the transaction identifier is RequestId; it drives the same card-number, expiry
            // and token-type choices as in FromFosseRequest.
            var emptyTransactionIdentifier = request.TransactionRequest.RequestId == null;
            var shouldUseGenericTokenType = mltokenIsValid &&
                                            request.TransactionRequest.MerchantLinkToken.StartsWith("8") ||
                                            emptyTransactionIdentifier && !mltokenIsValid;

            // GCS amounts are in hundredths, so "12345" becomes 123.45. The field is read twice:
            // once for the null check and once to parse.
            var chargeAmount = GcsField(FspmsAuthorizationGcsField.AuthorizationAmount) == null
                ? (decimal?) null
                : (decimal.Parse(GcsField(FspmsAuthorizationGcsField.AuthorizationAmount))/100.00m);

            // Room rate is scaled the same way and then written with two decimals, so "9900"
            // becomes "99.00".
            var hotelRoomRate = GcsField(FspmsAuthorizationGcsField.RoomRate) == null
                ? (decimal?) null
                : (decimal.Parse(GcsField(FspmsAuthorizationGcsField.RoomRate))/100.00m);

            // Unlike the Fosse path, IndustryType is always set here, and check-in, check-out and
            // folio come straight from GCS fields without reformatting.
            return new POSRequest
            {
                BillTo_Street1 = GcsField(FspmsAuthorizationGcsField.AvsStreetInformationLine1),
                BillTo_Street2 = GcsField(FspmsAuthorizationGcsField.AvsStreetInformationLine2),
                BillTo_City = GcsField(FspmsAuthorizationGcsField.AvsCity),
                BillTo_State = GcsField(FspmsAuthorizationGcsField.AvsState),
                BillTo_PostalCode = GcsField(FspmsAuthorizationGcsField.AvsZipCode),
                CardDataBlockString = request.TransactionRequest.EncryptedCardData,
                CardNumber = emptyTransactionIdentifier ? request.TransactionRequest.MerchantLinkToken : null,
                //if we use a mltoken the format will determine CardType 
                CardType = null,
                ChargeAmount = chargeAmount,
                ClientEnvironment = ClientEnvironment,
                ClientVersion = request.TransactionRequest.VersionNumber,
                Currency = GcsField(FspmsAuthorizationGcsField.CurrencyIndicator),
                EnableAVS = GcsField(FspmsAuthorizationGcsField.AvsRequest),
                ExpiryDate = emptyTransactionIdentifier ? GcsField(FspmsAuthorizationGcsField.ExpirationDate) : null,
                Hotel_RenterName = GcsField(FspmsAuthorizationGcsField.GuestName),
                Hotel_CheckInDate = GcsField(FspmsAuthorizationGcsField.CheckInDate),
                Hotel_CheckOutDate = GcsField(FspmsAuthorizationGcsField.CheckOutDate),
                Hotel_FolioNumber = GcsField(FspmsAuthorizationGcsField.FolioNumber),
                Hotel_RoomRate = hotelRoomRate.HasValue ? $"{hotelRoomRate:0.00}" : null,
                IndustryType = IndustryType,
                InvoiceNumber = request.PosTransactionId,
                MerchantReferenceCode = request.PosTransactionId,
                PaymentDate = request.TransactionRequest.PosTimeStamp,
                RequestId = request.TransactionRequest.RequestId,
                RequestType = requestIsRefund
                    ? POSRequestType.CollectionWithoutAuthorization
                    : requestIsVoid
                        ? POSRequestType.ReturnWithoutAuthorization
                        : POSRequestType.SingleShotAuthorization,
                SafMode = PosRequestSafMode.No,
                StoreId = request.SiteCode,
                TerminalId = TerminalId,
                TokenType = shouldUseGenericTokenType ? TokenType : null,
                VerbalAuthCode = GcsField(FspmsAuthorizationGcsField.ApprovalCode),
                //if we use a mltoken that's in range, we reset the token type 
                WorkstationId = request.LaneId
            };
        }
    }
}
