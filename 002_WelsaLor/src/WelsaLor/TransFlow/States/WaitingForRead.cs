/*
 * Handles flow commands while a card read is awaited, with event raising enabled. It routes
 * commands like WaitingForPaymentCommand, except that a display update gets DeviceBusy and
 * BeginRead is not overridden, so the base handler deals with it.
 */
namespace WelsaLor.TransFlow.States
{
    internal class WaitingForRead : TransactionFlowManager.CommandHandler
    {
        #region Constructor
        public WaitingForRead(TransactionFlowManager owner)
            : base(owner)
        {
        }
        #endregion

        #region Public properties
        public override bool CanRaiseEvents
        {
            // Returning true lets this state raise events, unlike the payment-command state.
            get { return true; }
        }

        public override TransactionState State
        {
            get { return TransactionState.WaitingForRead; }
        }
        #endregion

        #region Public methods
        public override SignOnResponse SignOn(SignOnRequest request)
        {
            // A repeated sign-on changes nothing.
            return NoOp(request);
        }

        public override SignOffResponse SignOff(SignOffRequest request)
        {
            // Sign-off and a new transaction both end the current transaction before doing their
            // own work.
            return DoEndTransThenContinue(DoSignOff, request);
        }

        public override BeginTransResponse BeginTrans(BeginTransRequest request)
        {
            return DoEndTransThenContinue(DoBeginTrans, request);
        }

        public override BeginPaymentResponse BeginPayment(BeginPaymentRequest request)
        {
            return DoBeginPayment(request);
        }

        public override UpdateDisplayResponse UpdateDisplay(UpdateDisplayRequest request)
        {
            // Display updates pass through the cookie check with DeviceBusy as the handler.
            return ErrorIfNonMatchingCookie(DeviceBusy, request);
        }

        public override CompleteReferralResponse CompleteReferral(CompleteReferralRequest request)
        {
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
            // EndTrans aborts the pending read flow before ending the transaction.
            return DoAbortFlowThenContinue(DoEndTrans, request);
        }

        #endregion
    }
}
