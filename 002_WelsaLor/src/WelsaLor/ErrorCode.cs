using System.Collections.Generic;

namespace WelsaLor
{
    /// <summary>
    /// The error codes put into responses, as a class of string codes: an ErrorCode converts to
    /// its code string wherever a string is expected (response.ErrorCode = ErrorCode.X), and a
    /// code string converts back with (ErrorCode)code; two ErrorCodes are equal when their codes
    /// are.
    /// </summary>
    /// <remarks>
    /// The first codes are the ones the code base itself uses as literals for these cases.
    /// </remarks>
    public sealed class ErrorCode
    {
        private static readonly Dictionary<string, ErrorCode> _known = new Dictionary<string, ErrorCode>();

        /// <summary>accepted (the ACCEPT reply's reason code)</summary>
        public static readonly ErrorCode Approved = new ErrorCode("100");
        /// <summary>call issuer</summary>
        public static readonly ErrorCode Referral = new ErrorCode("201");
        /// <summary>offline approved</summary>
        public static readonly ErrorCode OfflineAccept = new ErrorCode("3021");
        /// <summary>one of the offline codes the last-online query skips</summary>
        public static readonly ErrorCode OfflineDecline = new ErrorCode("3022");
        /// <summary>counted as offline by the bulk tokenization</summary>
        public static readonly ErrorCode ForceOffline = new ErrorCode("3027");
        /// <summary>one of the offline codes the last-online query skips</summary>
        public static readonly ErrorCode OfflineDeclineAmountExceeded = new ErrorCode("3042");
        /// <summary>one of the offline codes the last-online query skips</summary>
        public static readonly ErrorCode OfflineDeclineDaysExceeded = new ErrorCode("3052");
        /// <summary>answered as device not registered</summary>
        public static readonly ErrorCode NoWorkstationIdSpecified = new ErrorCode("3003");
        /// <summary>answered as device not registered</summary>
        public static readonly ErrorCode WorkstationIDUnknown = new ErrorCode("3029");
        /// <summary>the code logged with internal exceptions</summary>
        public static readonly ErrorCode InternalError = new ErrorCode("3102");
        public static readonly ErrorCode No_Device_Attached = new ErrorCode("3120");
        public static readonly ErrorCode Unable_To_Reach_Freeway = new ErrorCode("3122");
        public static readonly ErrorCode Transaction_Timeout = new ErrorCode("3128");
        public static readonly ErrorCode Transaction_Cancelled = new ErrorCode("3137");
        /// <summary>not supported</summary>
        public static readonly ErrorCode This_Device_Does_Not_Support_Signature_Capture = new ErrorCode("3140");
        public static readonly ErrorCode CheckApprovedForAch = new ErrorCode("5000");

        // The codes below have no source in the code base; they were given free numbers.
        public static readonly ErrorCode GenericError = new ErrorCode("3170");
        public static readonly ErrorCode RequestNotAllowedOffline = new ErrorCode("3171");
        public static readonly ErrorCode TimeoutReversalFailure = new ErrorCode("3172");
        public static readonly ErrorCode UnsupportedOperaMessage = new ErrorCode("3173");
        public static readonly ErrorCode TransactionIdNotFound = new ErrorCode("3174");
        public static readonly ErrorCode DatabaseAccessFailure = new ErrorCode("3175");
        public static readonly ErrorCode WppClientCommError = new ErrorCode("3176");
        public static readonly ErrorCode OperaConnectionLost = new ErrorCode("3177");
        public static readonly ErrorCode TokenDecryptionFailure = new ErrorCode("3178");
        public static readonly ErrorCode MultipleWPPClientRequests = new ErrorCode("3179");
        public static readonly ErrorCode InvoiceServiceCommError = new ErrorCode("3180");
        public static readonly ErrorCode InvoiceServiceSumError = new ErrorCode("3181");
        public static readonly ErrorCode POSiTouchIDNotFound = new ErrorCode("3182");
        public static readonly ErrorCode SignatureCaptured = new ErrorCode("3183");
        public static readonly ErrorCode Signature_Not_Captured = new ErrorCode("3184");
        /// <summary>site-code lookup error</summary>
        public static readonly ErrorCode EvtanorNotFound = new ErrorCode("3185");
        /// <summary>site-code lookup error</summary>
        public static readonly ErrorCode EvtanorRejected = new ErrorCode("3186");
        /// <summary>site-code lookup error</summary>
        public static readonly ErrorCode EvtanorTimeout = new ErrorCode("3187");
        public static readonly ErrorCode CheckApprovedForDeposit = new ErrorCode("3188");
        public static readonly ErrorCode CheckAchSelectionRequired = new ErrorCode("3189");

        private readonly string _code;

        private ErrorCode(string code)
        {
            _code = code;
            _known[code] = this;
        }

        public string CodeString
        {
            get { return _code; }
        }

        public static implicit operator string(ErrorCode code)
        {
            return code == null ? null : code._code;
        }

        /// <summary>
        /// The named code for a known string, else a code that stands for the string alone.
        /// </summary>
        public static explicit operator ErrorCode(string code)
        {
            if (code == null)
                return null;
            ErrorCode known;
            lock (_known)
            {
                if (_known.TryGetValue(code, out known))
                    return known;
            }
            return new ErrorCode(code, false);
        }

        private ErrorCode(string code, bool register)
        {
            _code = code;
        }

        /// <summary>
        /// True for the codes of a failed site-code (MPC) lookup.
        /// </summary>
        public static bool IsSiteCodeLookupError(string code)
        {
            return code == EvtanorNotFound._code || code == EvtanorRejected._code || code == EvtanorTimeout._code;
        }

        public override bool Equals(object obj)
        {
            var other = obj as ErrorCode;
            return other != null && other._code == _code;
        }

        public override int GetHashCode()
        {
            return _code.GetHashCode();
        }

        public override string ToString()
        {
            return _code;
        }
    }
}
