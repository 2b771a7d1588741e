/*
 * Handles flow commands while waiting for a payment command, with event raising turned off.
 * BeginPayment and AbortFlow run directly. SignOff and BeginTrans first end the current
 * transaction, and EndTrans first aborts the flow. Display updates and referral and signature
 * completion pass through the cookie check.
 */
namespace WelsaLor.TransFlow.States
{
    internal class WaitingForPaymentCommand : TransactionFlowManager.CommandHandler
    {
        #region Constructor
        public WaitingForPaymentCommand(TransactionFlowManager owner)
            : base(owner)
        {
        }
        #endregion

        #region Public properties
        public override bool CanRaiseEvents
        {
            get { return false; }
        }

        public override TransactionState State
        {
            get { return TransactionState.WaitingForPaymentCommand; }
        }
        #endregion

        #region Public methods
        public override SignOnResponse SignOn(SignOnRequest request)
        {
            // A repeated sign-on, like a read request, is answered by NoOp.
            return NoOp(request);
        }

        public override SignOffResponse SignOff(SignOffRequest request)
        {
            return DoEndTransThenContinue(DoSignOff, request);
        }

        public override BeginTransResponse BeginTrans(BeginTransRequest request)
        {
            return DoEndTransThenContinue(DoBeginTrans, request);
        }

        public override BeginReadResponse BeginRead(BeginReadRequest request)
        {
            return NoOp(request);
        }

        public override BeginPaymentResponse BeginPayment(BeginPaymentRequest request)
        {
            return DoBeginPayment(request);
        }

        public override UpdateDisplayResponse UpdateDisplay(UpdateDisplayRequest request)
        {
            // Unlike the read-waiting state, a display update here is handed to DoUpdateDisplay
            // through the cookie check.
            return ErrorIfNonMatchingCookie(DoUpdateDisplay, request);
        }

        public override CompleteReferralResponse CompleteReferral(CompleteReferralRequest request)
        {
            // Referral and signature completion are both routed to UnsupportedTransition through
            // the cookie check.
            return ErrorIfNonMatchingCookie(UnsupportedTransition, request);
        }

        public override CompleteSignatureResponse CompleteSignature(CompleteSignatureRequest request)
        {
            return ErrorIfNonMatchingCookie(UnsupportedTransition, request);
        }

        public override AbortFlowResponse AbortFlow(AbortFlowRequest request)
        {
            return DoAbortFlow(request);
        }

        public override EndTransResponse EndTrans(EndTransRequest request)
        {
            // EndTrans aborts any active flow first, then ends the transaction.
            return DoAbortFlowThenContinue(DoEndTrans, request);
        }
        #endregion
    }
}
