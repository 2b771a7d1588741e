// Part of the Freeway gateway stand-in: decides a RequestMessage the way the gateway would for the
// services the callers run: authorisation (with capture), credit, follow-on capture, void, timeout
// reversal (torService) and token creation. A card passes when its number is Luhn-valid, it has
// not expired and the amount is above zero; approvals get an authorisation code and request id.
// A token it issued stands for the card it holds for it (TokenVault), one it never issued is
// declined; a request naming an earlier order (orderRequestID) with no card is decided on that
// order's card, and an unknown order is refused.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Freeway.Clients.SoapWebReference;

namespace FreewayGateway
{
    public class Authorizer
    {
        public const string Accept = "ACCEPT";
        public const string Reject = "REJECT";

        // Reason codes of the reply: 100 success, 102 missing or invalid field, 202 expired card,
        // 231 invalid account number, 241 unknown request id for a follow-on request.
        public const string ReasonSuccess = "100";
        public const string ReasonInvalidField = "102";
        public const string ReasonExpired = "202";
        public const string ReasonInvalidAccount = "231";
        public const string ReasonUnknownRequestId = "241";

        private class Transaction
        {
            public string Amount;
            public bool Reversed;
            public string Pan, Month, Year, TrackExpiry;
        }

        private readonly object _lock = new object();
        private readonly Dictionary<string, Transaction> _byRequestId = new Dictionary<string, Transaction>();
        private readonly Dictionary<string, string> _requestIdByTorKey = new Dictionary<string, string>();
        private long _sequence;

        /// <summary>The rate table of the currency conversion service; none makes every card ineligible.</summary>
        public DccRates DccRates { get; set; }

        public ReplyMessage Decide(RequestMessage rm, DateTime now)
        {
            string requestId = NextRequestId(now);
            var reply = new ReplyMessage { requestID = requestId };

            if (IsRun(rm.torService?.run))
            {
                string original = null;
                if (!string.IsNullOrEmpty(rm.torKey)) TryGetByTorKey(rm.torKey, out original);
                return Reverse(reply, original, null, true);
            }
            if (IsRun(rm.voidService?.run))
                return Reverse(reply, rm.orderRequestID, rm.orderRequestID, false);

            if (IsRun(rm.dccService?.run))
                return DccRates.Answer(DccRates, reply, rm);

            bool auth = IsRun(rm.ccAuthService?.run);
            bool credit = IsRun(rm.ccCreditService?.run);
            bool capture = IsRun(rm.ccCaptureService?.run);
            bool token = IsRun(rm.tokenCreateService?.run);

            if (capture && !auth)
                return FollowOnCapture(reply, rm);
            if (!auth && !credit && !token)
                return Fail(reply, ReasonInvalidField);

            string pan = CardData.FindPan(rm.card?.accountNumber, rm.pos?.track2, rm.pos?.track1);
            string month = rm.card?.expirationMonth, year = rm.card?.expirationYear;
            string trackExpiry = CardData.FindTrackExpiry(rm.pos?.track2, rm.pos?.track1);
            string reason = null, message = null;
            if (pan == null && !string.IsNullOrEmpty(rm.orderRequestID))
            {
                Transaction order;
                lock (_lock)
                    _byRequestId.TryGetValue(rm.orderRequestID, out order);
                if (order == null || order.Reversed)
                {
                    reason = ReasonUnknownRequestId;
                    message = "UNKNOWN REQUEST ID";
                }
                else
                {
                    pan = order.Pan; month = order.Month; year = order.Year; trackExpiry = order.TrackExpiry;
                }
            }
            else if (TokenVault.TryGet(pan, out TokenVault.Card held))
            {
                pan = held.Pan;
                if (held.ExpMonth > 0)
                {
                    month = held.ExpMonth.ToString(CultureInfo.InvariantCulture);
                    year = held.ExpYear.ToString(CultureInfo.InvariantCulture);
                }
            }
            else if (rm.card?.cardType != null && rm.card.cardType.EndsWith("token", StringComparison.OrdinalIgnoreCase))
            {
                reason = ReasonInvalidAccount;
                message = "UNKNOWN TOKEN";
            }
            reason = reason ?? CheckCard(pan, month, year, trackExpiry, now, out message);
            if (reason == null && (auth || credit) && !IsPositive(rm.purchaseTotals?.chargeAmount))
            {
                reason = ReasonInvalidField;
                message = "INVALID AMOUNT";
            }

            string amount = rm.purchaseTotals?.chargeAmount;
            string authCode = reason == null ? AuthorizationCode(requestId) : null;
            string stamp = now.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            string processorCode = ProcessorCode(reason);

            if (auth)
                reply.ccAuthReply = new CCAuthReply
                {
                    reasonCode = reason ?? ReasonSuccess,
                    amount = reason == null ? amount : null,
                    authorizationCode = authCode,
                    authorizedDateTime = reason == null ? stamp : null,
                    requestDateTime = stamp,
                    cardType = rm.card?.cardType,
                    processorResponseCode = processorCode,
                    processorResponseMessage = message ?? "APPROVED",
                    processorTransactionID = reason == null ? requestId.Substring(requestId.Length - 12) : null,
                    reconciliationID = reason == null ? requestId.Substring(requestId.Length - 16) : null,
                    partialAmount = "N",
                };
            if (auth && reason == null && rm.dcc?.enabled == "Y")
                reply.dccReply = DccRates?.Quote(pan, amount);
            if (auth && capture && reason == null)
                reply.ccCaptureReply = new CCCaptureReply
                {
                    reasonCode = ReasonSuccess,
                    amount = amount,
                    processorResponseCode = processorCode,
                    processorResponseMessage = "APPROVED",
                    reconciliationID = reply.ccAuthReply.reconciliationID,
                    partialAmount = "N",
                };
            if (credit)
                reply.ccCreditReply = new CCCreditReply
                {
                    reasonCode = reason ?? ReasonSuccess,
                    amount = reason == null ? amount : null,
                    authorizationCode = authCode,
                    cardType = rm.card?.cardType,
                    processorResponseCode = processorCode,
                    processorResponseMessage = message ?? "APPROVED",
                    reconciliationID = reason == null ? requestId.Substring(requestId.Length - 16) : null,
                };
            if (token && reason == null)
            {
                reply.tokenCreateReply = new TokenCreateReply { reasonCode = ReasonSuccess };
                reply.tokenInformation = TokenInformationFor(pan, month, year, trackExpiry);
            }

            reply.decision = reason == null ? Accept : Reject;
            reply.reasonCode = reason ?? ReasonSuccess;
            if (reason == null)
            {
                reply.receiptData = new ReceiptData { pan = CardData.Mask(pan) };
                if (auth || credit)
                    Remember(requestId, new Transaction { Amount = amount, Pan = pan, Month = month, Year = year, TrackExpiry = trackExpiry }, rm.torKey);
            }
            return reply;
        }

        /// <summary>Null when the card passes, else the reason code with its message.</summary>
        private static string CheckCard(string pan, string expMonth, string expYear, string trackExpiry, DateTime now, out string message)
        {
            message = null;
            if (!CardData.LuhnValid(pan))
            {
                message = "INVALID ACCOUNT NUMBER";
                return ReasonInvalidAccount;
            }
            if (!CardData.TryGetExpiry(expMonth, expYear, trackExpiry, out int month, out int year))
            {
                message = "INVALID EXPIRATION DATE";
                return ReasonInvalidField;
            }
            if (CardData.IsExpired(month, year, now))
            {
                message = "EXPIRED CARD";
                return ReasonExpired;
            }
            return null;
        }

        public static TokenInformation TokenInformationFor(string pan, string month, string year, string trackExpiry)
        {
            CardData.TryGetExpiry(month, year, trackExpiry, out int expMonth, out int expYear);
            string token = CardData.Token(pan, null);
            TokenVault.Remember(token, pan, expMonth, expYear);
            return new TokenInformation
            {
                token = token,
                accountNumberMasked = CardData.Mask(pan),
                brand = CardData.Brand(pan),
                cardExpirationMonth = expMonth > 0 ? expMonth.ToString("00", CultureInfo.InvariantCulture) : null,
                cardExpirationYear = expYear > 0 ? expYear.ToString(CultureInfo.InvariantCulture) : null,
            };
        }

        private ReplyMessage FollowOnCapture(ReplyMessage reply, RequestMessage rm)
        {
            Transaction t;
            lock (_lock)
                _byRequestId.TryGetValue(rm.orderRequestID ?? "", out t);
            if (t == null || t.Reversed)
                return Fail(reply, ReasonUnknownRequestId);
            reply.decision = Accept;
            reply.reasonCode = ReasonSuccess;
            reply.ccCaptureReply = new CCCaptureReply { reasonCode = ReasonSuccess, amount = rm.purchaseTotals?.chargeAmount ?? t.Amount, partialAmount = "N" };
            return reply;
        }

        /// <summary>
        /// Voids the authorisation with the given request id. A timeout reversal whose original never
        /// reached the gateway has nothing to undo and is accepted as well.
        /// </summary>
        private ReplyMessage Reverse(ReplyMessage reply, string originalRequestId, string prevRequestId, bool acceptUnknown)
        {
            Transaction t = null;
            lock (_lock)
            {
                if (originalRequestId != null && _byRequestId.TryGetValue(originalRequestId, out t) && !t.Reversed)
                    t.Reversed = true;
                else
                    t = null;
            }
            if (t == null && !acceptUnknown)
                return Fail(reply, ReasonUnknownRequestId);
            reply.decision = Accept;
            reply.reasonCode = ReasonSuccess;
            reply.voidReply = new VoidReply
            {
                reasonCode = ReasonSuccess,
                amount = t?.Amount,
                prevRequestID = prevRequestId ?? originalRequestId,
                processorResponseCode = "00",
                processorResponseMessage = t != null ? "REVERSED" : "NOTHING TO REVERSE",
                partialAmount = "N",
            };
            return reply;
        }

        private static ReplyMessage Fail(ReplyMessage reply, string reason)
        {
            reply.decision = Reject;
            reply.reasonCode = reason;
            return reply;
        }

        private void Remember(string requestId, Transaction t, string torKey)
        {
            lock (_lock)
            {
                _byRequestId[requestId] = t;
                if (!string.IsNullOrEmpty(torKey))
                    _requestIdByTorKey[torKey] = requestId;
            }
        }

        private bool TryGetByTorKey(string torKey, out string requestId)
        {
            lock (_lock)
                return _requestIdByTorKey.TryGetValue(torKey, out requestId);
        }

        /// <summary>Twenty-two digits: the time in milliseconds and a running number.</summary>
        private string NextRequestId(DateTime now)
        {
            long ms = (long)(now.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            long seq = Interlocked.Increment(ref _sequence);
            return ms.ToString("D13", CultureInfo.InvariantCulture) + (seq % 1000000000).ToString("D9", CultureInfo.InvariantCulture);
        }

        /// <summary>Six characters from a hash of the request id.</summary>
        public static string AuthorizationCode(string requestId)
        {
            byte[] hash;
            using (var sha = SHA1.Create())
                hash = sha.ComputeHash(Encoding.ASCII.GetBytes(requestId));
            const string alphabet = "0123456789ABCDEFGHJKLMNPQRSTUVWXYZ";
            var sb = new StringBuilder();
            for (int i = 0; i < 6; i++)
                sb.Append(alphabet[hash[i] % alphabet.Length]);
            return sb.ToString();
        }

        private static string ProcessorCode(string reason)
        {
            switch (reason)
            {
                case null: return "00";
                case ReasonExpired: return "54";
                case ReasonInvalidAccount: return "14";
                default: return "12";
            }
        }

        private static bool IsRun(string run)
        {
            return string.Equals(run, "true", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsPositive(string amount)
        {
            return decimal.TryParse(amount, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value) && value > 0m;
        }
    }
}
