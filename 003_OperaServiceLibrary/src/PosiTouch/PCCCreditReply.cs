using WelsaLor;
using WelsaLor.Utilities;
using System;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace OperaServiceLibrary.PosiTouch
{
    /// <summary>
    /// Reply to a credit request, built from the payment service result and the original request
    /// fields.
    /// </summary>
    public class PCCCreditReply : IPosResponse
    {
        private PCCCreditMessage _origMessage;
        private PositouchDecision _decision;
        private string _message;
        private string _approvalCode;
        private decimal _approvedAmount;
        private decimal? _accountBalance;
        private string _mediaType;
        private string _cardNumber;
        private static int _seqnum;

        public PCCCreditReply(PCCCreditMessage orig)
        {
            this._origMessage = orig;
        }

        public PositouchDecision Decision
        {
            get { return this._decision; }
            set { this._decision = value; }
        }

        public string Message
        {
            get { return this._message; }
            set { this._message = value; }
        }

        public string ApprovalCode
        {
            get { return this._approvalCode; }
            set { this._approvalCode = value; }
        }

        public decimal ApprovedAmount
        {
            get { return this._approvedAmount; }
            set { this._approvedAmount = value; }
        }

        public decimal? AccountBalance
        {
            get { return this._accountBalance; }
            set { this._accountBalance = value; }
        }

        public string MediaType
        {
            get { return this._mediaType; }
            set { this._mediaType = value; }
        }

        public string CardNumber
        {
            get { return this._cardNumber; }
            set { this._cardNumber = value; }
        }

        /// <summary>
        /// Decimal places follow the current culture's currency digits, but the separator is always
        /// invariant, e.g. 12.5 with 2 digits gives "12.50".
        /// </summary>
        private static string FormatAmount(decimal amount)
        {
            string format = String.Format("F{0}", CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits);
            return amount.ToString(format, CultureInfo.InvariantCulture);
        }

        public IMessage BuildRawMessage()
        {
            string[] fields;
            PCCMessage reply;
            string[] origFields = this._origMessage.RawMessage.Fields;
            // Non-approvals are short replies: the decision code, plus the reference number in
            // multi-thread mode, then the text. Multi-thread mode adds 10 to the code.
            if (this.Decision != PositouchDecision.Approved)
            {
                int messageIdx;
                int code = (int)this.Decision;
                if (this._origMessage.MultiThreadMode)
                {
                    fields = new string[3];
                    code += 10;
                    fields[1] = this._origMessage.ReferenceNumber;
                    messageIdx = 2;
                }
                else
                {
                    fields = new string[2];
                    messageIdx = 1;
                }
                fields[0] = code.ToString();
                fields[messageIdx] = this.Message;
            }
            else
            {
                // Approvals carry a rolling sequence number from 0 to 999, shared by all replies
                // in the process.
                int seq = Interlocked.Increment(ref _seqnum) % 1000;
                fields = new string[22];
                fields[0] = "250";
                fields[1] = seq.ToString();
                fields[2] = (this._origMessage.TransType == PositouchTransType.Void || this._origMessage.TransType == PositouchTransType.VoidCredit) ? "V" : "A";
                fields[3] = "1";
                // With no card number from the service, the card field of the request is used;
                // track data (contains '=') is reduced to the card number.
                if (String.IsNullOrEmpty(this.CardNumber))
                {
                    if (origFields[5].Contains('='))
                        fields[4] = Utilities.ExtractCardNumber(origFields[5]);
                    else
                        fields[4] = origFields[5];
                }
                else
                {
                    fields[4] = this.CardNumber;
                }
                fields[5] = String.IsNullOrEmpty(origFields[6]) ? "*" : origFields[6];
                fields[6] = origFields[2];
                fields[7] = String.IsNullOrEmpty(this.ApprovalCode) ? "*" : this.ApprovalCode;
                fields[8] = origFields[9];
                decimal amount = this.ApprovedAmount;
                // An approved amount of zero is read as "not given" and the requested amount is
                // echoed instead.
                if (amount == 0M)
                {
                    amount = this._origMessage.Amount;
                }
                fields[9] = FormatAmount(amount);
                fields[10] = origFields[11];
                if (this.AccountBalance.HasValue)
                {
                    fields[11] = FormatAmount(this.AccountBalance.Value);
                }
                fields[12] = "*";
                if (this._origMessage.TransType == PositouchTransType.DebitRequest)
                {
                    fields[13] = "1";
                    if (this.MediaType == "98")
                        fields[13] = "3";
                }
                else
                {
                    fields[13] = "*";
                }
                fields[14] = String.IsNullOrEmpty(origFields[15]) ? "*" : origFields[15];
                if (String.IsNullOrEmpty(this.MediaType))
                    fields[15] = Utilities.GetMediaType(fields[4]);
                else
                    fields[15] = this.MediaType;
                fields[16] = "*";
                fields[17] = origFields[12];
                fields[18] = origFields[13];
                fields[19] = "*";
                fields[20] = "*";
                fields[21] = this.Message;
            }
            reply = this._origMessage.RawMessage.CreateReply(fields);
            // Short replies carry no card data and are marked sanitized as they are. Longer ones
            // get a copy whose card field comes from the sanitized request, so
            // request.SanitizedVersion must be set by then.
            if (reply.Fields.Length < 4)
            {
                reply.IsSanitized = true;
            }
            else
            {
                PCCMessage sanitized = reply.Clone();
                sanitized.Fields[4] = this._origMessage.RawMessage.SanitizedVersion.Fields[5];
                sanitized.IsSanitized = true;
                reply.SanitizedVersion = sanitized;
            }
            return reply;
        }

        public void ApplyPosResults(object oresponse, PosiTouchPOSRequest orequest)
        {
            POSResponse response = ConvertEx.ConvertToPosResponse(oresponse);
            PosiTouchPOSRequest request = orequest;
            if (response == null)
                return;
            if (response.Decision == "A")
            {
                this.Decision = PositouchDecision.Approved;
                if (response.EntryMode == "icc")
                    this.Message = Utilities.GenerateApprovedEMVReciept(response);
                else
                    this.Message = "*";
            }
            else
            {
                this.Decision = PositouchDecision.Declined;
                if (response.ErrorCode == "3126")
                    this.Message = Utilities.GenerateChipDeclineMessage(response);
                else
                    this.Message = String.IsNullOrEmpty(response.Message) ? "Error: " + response.ErrorCode : response.Message;
            }
            this.ApprovalCode = response.ApprovalCode;
            decimal tip;
            // The tip field may be "*" or empty; then the tip counts as zero. The reply amount
            // leaves out the tip, e.g. 55.00 approved with 5.00 tip gives 50.00.
            if (!Decimal.TryParse(this._origMessage.RawMessage.Fields[15], NumberStyles.Any, CultureInfo.InvariantCulture, out tip))
            {
                tip = 0M;
            }
            this.ApprovedAmount = response.ApprovedAmount - tip;
            this.AccountBalance = null;
            this.MediaType = Utilities.GetMediaType(response, request.request);
            this.CardNumber = response.MaskedCardNumber;
        }

        public PosMessageType MessageType
        {
            get { return PosMessageType.OutletCharge; }
        }
    }
}
