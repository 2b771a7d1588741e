/*
 * Defines one command handler per TransactionState. Each handler is a
 * TransactionFlowManager.CommandHandler bound to its owner and decides how each protocol command
 * is treated while the flow is in that state. A handler answers with NoOp, with an error step, or
 * with a Do* step. It can also chain steps through the *ThenContinue helpers, which take the step
 * to run afterwards plus the request. Commands a state does not override are left to the base
 * CommandHandler. Only AuthorizationProcessing, CardRead, OperationFailed and PaymentApproved
 * return true from CanRaiseEvents.
 */
namespace WelsaLor.TransFlow.States
{
    /// <summary>
    /// Flow-in-progress state. It shares one command table with OperationFailed and
    /// PaymentApproved, and mostly with CardRead, ReferralProcessing and SignatureProcessing.
    /// BeginRead, BeginPayment, CompleteReferral and CompleteSignature are not overridden here.
    /// </summary>
    internal class AuthorizationProcessing : TransactionFlowManager.CommandHandler
    {
        public AuthorizationProcessing(TransactionFlowManager owner) : base(owner) { }

        public override bool CanRaiseEvents { get { return true; } }
        public override TransactionState State { get { return TransactionState.AuthorizationProcessing; } }
        /// <summary>
        /// A SignOn arriving while a transaction is open is answered by NoOp rather than signing on
        /// again.
        /// </summary>
        public override SignOnResponse SignOn(SignOnRequest request) { return NoOp(request); }
        /// <summary>
        /// DoSignOff is passed as the continuation, so the open transaction goes through the
        /// end-transaction step before sign-off. BeginTrans below follows the same order.
        /// </summary>
        public override SignOffResponse SignOff(SignOffRequest request) { return DoEndTransThenContinue(DoSignOff, request); }
        public override BeginTransResponse BeginTrans(BeginTransRequest request) { return DoEndTransThenContinue(DoBeginTrans, request); }
        /// <summary>
        /// The request's cookie is checked by ErrorIfNonMatchingCookie before DeviceBusy answers
        /// it.
        /// </summary>
        public override UpdateDisplayResponse UpdateDisplay(UpdateDisplayRequest request) { return ErrorIfNonMatchingCookie(DeviceBusy, request); }
        public override AbortFlowResponse  AbortFlow(AbortFlowRequest request) { return DoAbortFlow(request); }
        /// <summary>
        /// The running flow is aborted through DoAbortFlowThenContinue before DoEndTrans runs,
        /// unlike TransActive, which ends directly.
        /// </summary>
        public override EndTransResponse EndTrans(EndTransRequest request) { return DoAbortFlowThenContinue(DoEndTrans, request); }
    }

    /// <summary>
    /// Same table as AuthorizationProcessing, plus explicit handling of the two completion
    /// commands. After the cookie check, CompleteReferral and CompleteSignature are both answered
    /// by UnsupportedTransition.
    /// </summary>
    internal class CardRead : TransactionFlowManager.CommandHandler
    {
        public CardRead(TransactionFlowManager owner) : base(owner) { }

        public override bool CanRaiseEvents { get { return true; } }
        public override TransactionState State { get { return TransactionState.CardRead; } }
        public override SignOnResponse SignOn(SignOnRequest request) { return NoOp(request); }
        public override SignOffResponse SignOff(SignOffRequest request) { return DoEndTransThenContinue(DoSignOff, request); }
        public override BeginTransResponse BeginTrans(BeginTransRequest request) { return DoEndTransThenContinue(DoBeginTrans, request); }
        public override UpdateDisplayResponse UpdateDisplay(UpdateDisplayRequest request) { return ErrorIfNonMatchingCookie(DeviceBusy, request); }
        public override CompleteReferralResponse CompleteReferral(CompleteReferralRequest request) { return ErrorIfNonMatchingCookie(UnsupportedTransition, request); }
        public override CompleteSignatureResponse CompleteSignature(CompleteSignatureRequest request) { return ErrorIfNonMatchingCookie(UnsupportedTransition, request); }
        public override AbortFlowResponse AbortFlow(AbortFlowRequest request) { return DoAbortFlow(request); }
        public override EndTransResponse EndTrans(EndTransRequest request) { return DoAbortFlowThenContinue(DoEndTrans, request); }
    }

    /// <summary>
    /// Every command is overridden to return an error built by NoDevice, so no Do* step runs while
    /// the device is gone. CanRaiseEvents is false.
    /// </summary>
    internal class DeviceDisconnected : TransactionFlowManager.CommandHandler
    {
        public DeviceDisconnected(TransactionFlowManager owner) : base(owner) { }

        public override bool CanRaiseEvents { get { return false; } }
		public override TransactionState State { get { return TransactionState.DeviceDisconnected; } }

        /// <summary>
        /// SignOn, SignOff and EndTrans pass isAccept as true; all other commands use the default
        /// false.
        /// </summary>
        public override SignOnResponse SignOn(SignOnRequest request) { return NoDevice(request, true); }
        public override SignOffResponse SignOff(SignOffRequest request) { return NoDevice(request, true); }
        public override BeginTransResponse BeginTrans(BeginTransRequest request) { return NoDevice(request); }
        public override BeginReadResponse BeginRead(BeginReadRequest request) { return NoDevice(request); }
        public override BeginPaymentResponse BeginPayment(BeginPaymentRequest request) { return NoDevice(request); }
        public override UpdateDisplayResponse UpdateDisplay(UpdateDisplayRequest request) { return NoDevice(request); }
        public override CompleteReferralResponse CompleteReferral(CompleteReferralRequest request) { return NoDevice(request); }
        public override CompleteSignatureResponse CompleteSignature(CompleteSignatureRequest request) { return NoDevice(request); }
        public override AbortFlowResponse AbortFlow(AbortFlowRequest request) { return NoDevice(request); }
        public override EndTransResponse EndTrans(EndTransRequest request) { return NoDevice(request, true); }

        /// <summary>
        /// Builds the response through the request's own CreateErrorResponse, always with error
        /// code "3120". The decision is "A" when isAccept is true and "F" otherwise: SignOff yields
        /// ("A", "3120"), BeginRead yields ("F", "3120").
        /// </summary>
        private static T NoDevice<T>(IRequestBase<T> request, bool isAccept = false) where T : TransactionSessionResponseBase, new()
        {
            return request.CreateErrorResponse(isAccept ? "A" : "F", "3120");
        }
    }

    /// <summary>
    /// No transaction is open. SignOn, SignOff and BeginTrans run their step directly. BeginRead,
    /// BeginPayment and UpdateDisplay first open a transaction through DoBeginTransThenContinue.
    /// </summary>
    internal class Idle : TransactionFlowManager.CommandHandler
    {
        public Idle(TransactionFlowManager owner) : base(owner) { }

        public override bool CanRaiseEvents { get { return false; } }
        public override TransactionState State { get { return TransactionState.Idle; } }
        public override SignOnResponse SignOn(SignOnRequest request) { return DoSignOn(request); }
        public override SignOffResponse SignOff(SignOffRequest request) { return DoSignOff(request); }
        public override BeginTransResponse BeginTrans(BeginTransRequest request) { return DoBeginTrans(request); }
        /// <summary>
        /// Both read and payment continue into DoStartPaymentFlow, the same step TransActive calls
        /// directly. Offline continues into DoBeginRead and DoBeginPayment instead.
        /// </summary>
        public override BeginReadResponse BeginRead(BeginReadRequest request) { return DoBeginTransThenContinue(DoStartPaymentFlow, request); }
        public override BeginPaymentResponse BeginPayment(BeginPaymentRequest request) { return DoBeginTransThenContinue(DoStartPaymentFlow, request); }
        public override UpdateDisplayResponse UpdateDisplay(UpdateDisplayRequest request) { return DoBeginTransThenContinue(DoUpdateDisplay, request); }
        /// <summary>
        /// With no transaction open, EndTrans is a NoOp.
        /// </summary>
        public override EndTransResponse EndTrans(EndTransRequest request) { return NoOp(request); }
    }

    /// <summary>
    /// AbortFlow and EndTrans are not overridden here, so they are left to the base CommandHandler.
    /// </summary>
    internal class Offline : TransactionFlowManager.CommandHandler
    {
        public Offline(TransactionFlowManager owner) : base(owner)
        {
        }

        public override bool CanRaiseEvents { get { return false; } }
        public override TransactionState State { get { return TransactionState.Offline; } }

        public override SignOnResponse SignOn(SignOnRequest request) { return DoSignOn(request); }
        public override SignOffResponse SignOff(SignOffRequest request) { return DoSignOff(request); }
        /// <summary>
        /// BeginTrans signs on first through DoSignOnThenContinue, then runs DoBeginTrans.
        /// </summary>
        public override BeginTransResponse BeginTrans(BeginTransRequest request) { return DoSignOnThenContinue(DoBeginTrans, request); }
        /// <summary>
        /// Read and payment open a transaction first, then continue with DoBeginRead or
        /// DoBeginPayment rather than Idle's DoStartPaymentFlow.
        /// </summary>
        public override BeginReadResponse BeginRead(BeginReadRequest request) { return DoBeginTransThenContinue(DoBeginRead, request); }
        public override BeginPaymentResponse BeginPayment(BeginPaymentRequest request) { return DoBeginTransThenContinue(DoBeginPayment, request); }
        public override UpdateDisplayResponse UpdateDisplay(UpdateDisplayRequest request) { return DoBeginTransThenContinue(DoUpdateDisplay, request); }
    }

    /// <summary>
    /// Uses the same command table as AuthorizationProcessing, and CanRaiseEvents is also true.
    /// </summary>
    internal class OperationFailed : TransactionFlowManager.CommandHandler
    {
        public OperationFailed(TransactionFlowManager owner) : base(owner) { }

        public override bool CanRaiseEvents { get { return true; } }
        public override TransactionState State { get { return TransactionState.OperationFailed; } }
        public override SignOnResponse SignOn(SignOnRequest request) { return NoOp(request); }
        public override SignOffResponse SignOff(SignOffRequest request) { return DoEndTransThenContinue(DoSignOff, request); }
        public override BeginTransResponse BeginTrans(BeginTransRequest request) { return DoEndTransThenContinue(DoBeginTrans, request); }
        public override UpdateDisplayResponse UpdateDisplay(UpdateDisplayRequest request) { return ErrorIfNonMatchingCookie(DeviceBusy, request); }
        public override AbortFlowResponse AbortFlow(AbortFlowRequest request) { return DoAbortFlow(request); }
        public override EndTransResponse EndTrans(EndTransRequest request) { return DoAbortFlowThenContinue(DoEndTrans, request); }
    }

    /// <summary>
    /// Uses the same command table as AuthorizationProcessing, and CanRaiseEvents is also true.
    /// </summary>
    internal class PaymentApproved : TransactionFlowManager.CommandHandler
    {
        public PaymentApproved(TransactionFlowManager owner) : base(owner) { }

        public override bool CanRaiseEvents { get { return true; } }
        public override TransactionState State { get { return TransactionState.PaymentApproved; } }
        public override SignOnResponse SignOn(SignOnRequest request) { return NoOp(request); }
        public override SignOffResponse SignOff(SignOffRequest request) { return DoEndTransThenContinue(DoSignOff, request); }
        public override BeginTransResponse BeginTrans(BeginTransRequest request) { return DoEndTransThenContinue(DoBeginTrans, request); }
        public override UpdateDisplayResponse UpdateDisplay(UpdateDisplayRequest request) { return ErrorIfNonMatchingCookie(DeviceBusy, request); }
        public override AbortFlowResponse AbortFlow(AbortFlowRequest request) { return DoAbortFlow(request); }
        public override EndTransResponse EndTrans(EndTransRequest request) { return DoAbortFlowThenContinue(DoEndTrans, request); }
    }

    /// <summary>
    /// CanRaiseEvents is false. This is the only state whose CompleteReferral runs
    /// DoCompleteReferral, after the cookie check.
    /// </summary>
    internal class ReferralProcessing : TransactionFlowManager.CommandHandler
    {
        public ReferralProcessing(TransactionFlowManager owner) : base(owner) { }

        public override bool CanRaiseEvents { get { return false; } }
        public override TransactionState State { get { return TransactionState.ReferralProcessing; } }
        public override SignOnResponse SignOn(SignOnRequest request) { return NoOp(request); }
        public override SignOffResponse SignOff(SignOffRequest request) { return DoEndTransThenContinue(DoSignOff, request); }
        public override BeginTransResponse BeginTrans(BeginTransRequest request) { return DoEndTransThenContinue(DoBeginTrans, request); }
        public override UpdateDisplayResponse UpdateDisplay(UpdateDisplayRequest request) { return ErrorIfNonMatchingCookie(DeviceBusy, request); }
        public override CompleteReferralResponse CompleteReferral(CompleteReferralRequest request) { return ErrorIfNonMatchingCookie(DoCompleteReferral, request); }
        public override AbortFlowResponse AbortFlow(AbortFlowRequest request) { return DoAbortFlow(request); }
        public override EndTransResponse EndTrans(EndTransRequest request) { return DoAbortFlowThenContinue(DoEndTrans, request); }
    }

    /// <summary>
    /// Counterpart of ReferralProcessing: the only state whose CompleteSignature runs
    /// DoCompleteSignature, after the cookie check.
    /// </summary>
    internal class SignatureProcessing : TransactionFlowManager.CommandHandler
    {
        public SignatureProcessing(TransactionFlowManager owner) : base(owner) { }

        public override bool CanRaiseEvents { get { return false; } }
        public override TransactionState State { get { return TransactionState.SignatureProcessing; } }
        public override SignOnResponse SignOn(SignOnRequest request) { return NoOp(request); }
        public override SignOffResponse SignOff(SignOffRequest request) { return DoEndTransThenContinue(DoSignOff, request); }
        public override BeginTransResponse  BeginTrans(BeginTransRequest request) { return DoEndTransThenContinue(DoBeginTrans, request); }
        public override UpdateDisplayResponse UpdateDisplay(UpdateDisplayRequest request) { return ErrorIfNonMatchingCookie(DeviceBusy, request); }
        public override CompleteSignatureResponse CompleteSignature(CompleteSignatureRequest request) { return ErrorIfNonMatchingCookie(DoCompleteSignature, request); }
        public override AbortFlowResponse AbortFlow(AbortFlowRequest request) { return DoAbortFlow(request); }
        public override EndTransResponse EndTrans(EndTransRequest request) { return DoAbortFlowThenContinue(DoEndTrans, request); }
    }

    /// <summary>
    /// A transaction is open but no flow has started. BeginRead, BeginPayment and UpdateDisplay run
    /// their steps directly, without chaining DoBeginTrans first.
    /// </summary>
    internal class TransActive : TransactionFlowManager.CommandHandler
    {
        public TransActive(TransactionFlowManager owner) : base(owner) { }

        public override bool CanRaiseEvents { get { return false; } }
        public override TransactionState State { get { return TransactionState.TransActive; } }
        public override SignOnResponse SignOn(SignOnRequest request) { return NoOp(request); }
        public override SignOffResponse SignOff(SignOffRequest request) { return DoEndTransThenContinue(DoSignOff, request); }
        public override BeginTransResponse BeginTrans(BeginTransRequest request) { return DoEndTransThenContinue(DoBeginTrans, request); }
        public override BeginReadResponse BeginRead(BeginReadRequest request) { return DoStartPaymentFlow(request); }
        public override BeginPaymentResponse BeginPayment(BeginPaymentRequest request) { return DoStartPaymentFlow(request); }
        public override UpdateDisplayResponse UpdateDisplay(UpdateDisplayRequest request) { return DoUpdateDisplay(request); }
        public override CompleteReferralResponse CompleteReferral(CompleteReferralRequest request) { return ErrorIfNonMatchingCookie(UnsupportedTransition, request); }
        public override CompleteSignatureResponse CompleteSignature(CompleteSignatureRequest request) { return ErrorIfNonMatchingCookie(UnsupportedTransition, request); }
        /// <summary>
        /// AbortFlow is a NoOp, and EndTrans calls DoEndTrans directly without the abort step that
        /// the flow states chain in.
        /// </summary>
        public override AbortFlowResponse AbortFlow(AbortFlowRequest request) { return NoOp(request); }
        public override EndTransResponse EndTrans(EndTransRequest request) { return DoEndTrans(request); }
    }
}
