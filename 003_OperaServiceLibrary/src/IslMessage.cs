using System;
using System.Globalization;
using WelsaLor;
using WelsaLor.Utilities;

namespace OperaServiceLibrary
{
    /// <summary>
    /// Entry point for Micros ISL payment messages (islPort). The message is the text SimphonyHelper
    /// receives, 27 fields separated by FS and ended by ETX: field 0 is SOH, the workstation id and
    /// STX, field 1 the header (sequence and event, " ISLPAY2"). Field 11 is the transaction type bit
    /// set (1 payment, 64 void, 256 refund) and field 26 the request id of the original, which
    /// ConvertEx.ConvertMicrosMessageToVoid copies from field 18 of the reply when it builds a void.
    /// The reply keeps fields 0 and 1 and has 19 fields: 2 is 1 when approved, else 0, and 18 the
    /// request id.
    /// </summary>
    public class IslMessage
    {
        private const char FS = '\x1c';
        private const char ETX = '\x03';

        private const int LeadInIdx = 0;
        private const int HeaderIdx = 1;
        private const int StoreIdIdx = 2;
        private const int TerminalIdIdx = 3;
        private const int CardIdx = 4;              // account number, or track 2 when it holds '='
        private const int ExpiryIdx = 5;            // MMYY
        private const int AmountIdx = 6;
        private const int TipAmountIdx = 7;
        private const int InvoiceNumberIdx = 8;
        private const int TransTypeIdx = 11;
        private const int OriginalRequestIdIdx = 26;

        private const int StatusIdx = 2;
        private const int MessageIdx = 3;
        private const int ApprovalCodeIdx = 4;
        private const int ApprovedAmountIdx = 5;
        private const int MaskedCardIdx = 6;
        private const int RequestIdIdx = 18;
        private const int ReplyFieldCount = 19;

        private const int PaymentType = 1;
        private const int VoidType = 64;
        private const int RefundType = 256;

        private InputBase _ib;
        internal IslMessage(HttpRequestContext context)
        {
            _ib = new InputBase(context);
        }

        internal string DoIt(object request)
        {
            string[] fields = ((string)request).TrimEnd(ETX).Split(FS);
            POSResponse rsp = _ib.RunRequest(ToPosRequest(fields));

            string[] reply = new string[ReplyFieldCount];
            reply[LeadInIdx] = fields[LeadInIdx];
            reply[HeaderIdx] = fields[HeaderIdx];
            reply[StatusIdx] = rsp.Decision == "A" ? "1" : "0";
            reply[MessageIdx] = rsp.Message;
            reply[ApprovalCodeIdx] = rsp.ApprovalCode;
            reply[ApprovedAmountIdx] = rsp.ApprovedAmount.ToString("0.00", CultureInfo.InvariantCulture);
            reply[MaskedCardIdx] = rsp.MaskedCardNumber;
            reply[RequestIdIdx] = rsp.RequestId;
            return string.Join(FS.ToString(), reply) + ETX;
        }

        private static POSRequest ToPosRequest(string[] fields)
        {
            int type = int.Parse(fields[TransTypeIdx], CultureInfo.InvariantCulture);
            var req = new POSRequest
            {
                WorkstationId = fields[LeadInIdx].Trim('\x01', '\x02'),
                StoreId = fields[StoreIdIdx],
                TerminalId = fields[TerminalIdIdx],
                ChargeAmount = decimal.Parse(fields[AmountIdx], CultureInfo.InvariantCulture),
                TipAmount = fields[TipAmountIdx].Length == 0 ? 0m : decimal.Parse(fields[TipAmountIdx], CultureInfo.InvariantCulture),
                InvoiceNumber = fields[InvoiceNumberIdx]
            };
            if (type == VoidType)
            {
                req.RequestType = POSRequestType.Void;
                req.RequestId = fields[OriginalRequestIdIdx];
                return req;
            }
            if ((type & RefundType) == RefundType)
                req.RequestType = POSRequestType.Refund;
            else if ((type & PaymentType) == PaymentType)
                req.RequestType = POSRequestType.Sale;
            else
                throw new NotSupportedException("Unsupported ISL transaction type " + type);

            string card = fields[CardIdx];
            if (card.Contains("="))
            {
                req.CardNumber = PosiTouch.Utilities.ExtractCardNumber(card);
                req.ExpiryDate = PosiTouch.Utilities.ExtractExpirationExpMMYY(card);
            }
            else
            {
                req.CardNumber = card;
                req.ExpiryDate = fields[ExpiryIdx];
            }
            return req;
        }
    }
}
