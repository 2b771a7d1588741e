/*
 * Implements the PaymentFlow state, which passes payment commands to the AlsaNiaFlowEngine stored
 * by StartPaymentFlow and fetched on entry. A stage field records the last payment command and
 * whether the client has waited for events since. A late repeat of BeginRead or BeginPayment ends
 * the payment first, and so do BeginTrans, EndTrans, SignOn and SignOff. Ending waits on the
 * engine's EndAsync and then moves the manager to TransActive. Before each real wait, a callback
 * the engine is blocked on is answered automatically.
 */
using System.Linq;
using WelsaLor.PoiDrivers;

namespace WelsaLor.TransFlow
{
    public abstract partial class TransactionFlowManager
    {
        protected class PaymentFlow : CommandHandler
        {
            // Used to control the flow of payment commands once BeginRead or BeginPayment has been
            // called.  This is the state from the perspective of the host application.
            private enum PaymentFlowState
            {
                NotStarted,

                BeginRead,

                BeginRead_WaitEvent,

                BeginPayment,

                BeginPayment_WaitEvent
            }
            /// <summary>
            /// Compared by enum order. Example: BeginRead sets 1 and a wait makes it 2.
            /// BeginPayment is still allowed and sets 3, and a wait makes it 4. After that,
            /// BeginRead (4 &gt; 1) or BeginPayment (4 &gt; 3) ends the payment.
            /// </summary>
            private PaymentFlowState _lastPaymentCommand;

            private AlsaNiaFlowEngine engine;
            public override TransactionState State => TransactionState.PaymentFlow;

            public override string StateName
            {
                get { return $"{base.StateName}.{this.engine.CurrentStateName}[{this._lastPaymentCommand}]"; }
            }

            public PaymentFlow(TransactionFlowManager owner) : base(owner)
            {
            }

            protected override void OnEntered(CommandHandler oldState)
            {
                // StartPaymentFlow stores the flow before this state is entered; the engine is
                // cached here for StateName and the handlers below.
                engine = mgr.GetCurrentFlow<AlsaNiaFlowEngine>();
            }

            protected override void OnBeforeWaitEvent()
            {
                base.OnBeforeWaitEvent();

                // A stage just set by BeginRead or BeginPayment moves to the next member, which
                // works because each _WaitEvent member directly follows its command in the enum.
                switch (_lastPaymentCommand)
                {
                    case PaymentFlowState.BeginRead:
                    case PaymentFlowState.BeginPayment:
                        _lastPaymentCommand++;
                        break;
                }

                // If the engine is held in a callback when the client starts waiting, it is
                // answered here: a referral as declined and a signature as accepted.
                if (engine.IsBlockedByCallback)
                {
                    switch (engine.ActiveCallback)
                    {
                        case PaymentFlowEngineCallback.PaymentReferral:
                            engine.CompleteReferral(
                                new CompleteReferralRequest()
                                {
                                    Result = PaymentReferralStatus.Declined
                                });
                            break;

                        case PaymentFlowEngineCallback.PaymentSignature:
                            engine.CompleteSignature(
                                new CompleteSignatureRequest()
                                {
                                    Result = SignatureResult.Accepted
                                });
                            break;
                    }
                }
            }

            public override AbortFlowResponse AbortFlow(AbortFlowRequest request)
            {
                // Aborts the engine, then ends the payment with the implicit request, which moves
                // to TransActive. The answer is built from the end result, and a non-null answer
                // stops ExecuteHandler from rerunning the abort in TransActive.
                engine.Abort();

                ResponseBase responseBase = EndPayment();

                return request.CreateErrorResponse<AbortFlowResponse>(responseBase);
            }

            public override BeginPaymentResponse BeginPayment(BeginPaymentRequest request)
            {
                // Only commands at or before the same stage may be repeated. Once the client has
                // waited for events, another BeginPayment ends the payment first.
                if (_lastPaymentCommand > PaymentFlowState.BeginPayment)
                    return request.ConvertFailure<BeginPaymentResponse>(EndPayment());

                _lastPaymentCommand = PaymentFlowState.BeginPayment;
                // The stage is recorded before the hook runs, so a hook failure still leaves it at
                // BeginPayment.
                var failureRsp = mgr.OnBeginPaymentCalled(request);
                if (failureRsp != null)
                    return request.CreateErrorResponse<BeginPaymentResponse>(failureRsp);

                return engine.BeginPayment(request);
            }

            public override BeginReadResponse BeginRead(BeginReadRequest request)
            {
                if (_lastPaymentCommand > PaymentFlowState.BeginRead)
                    return request.ConvertFailure<BeginReadResponse>(EndPayment());

                _lastPaymentCommand = PaymentFlowState.BeginRead;

                return engine.BeginRead(request);
            }

            public override CompleteReferralResponse CompleteReferral(CompleteReferralRequest request)
            {
                return engine.CompleteReferral(request);
            }

            public override CompleteSignatureResponse CompleteSignature(CompleteSignatureRequest request)
            {
                return engine.CompleteSignature(request);
            }

            public override BeginTransResponse BeginTrans(BeginTransRequest request)
            {
                return PerformTransitioningEndPayment(request);
            }

            /// <summary>
            /// Ends the payment; a failed end answers the command, otherwise ExecuteHandler runs the
            /// command again in TransActive.
            /// </summary>
            private TResponse PerformTransitioningEndPayment<TResponse>(IRequestBase<TResponse> request) where TResponse : ResponseBase
            {
                return request.ConvertFailure<TResponse>(EndPayment());
            }

            public override EndTransResponse EndTrans(EndTransRequest request)
            {
                return PerformTransitioningEndPayment(request);
            }

            public override SignOffResponse SignOff(SignOffRequest request)
            {
                return PerformTransitioningEndPayment(request);
            }

            public override SignOnResponse SignOn(SignOnRequest request)
            {
                return PerformTransitioningEndPayment(request);
            }

            public override EndPaymentResponse EndPayment(EndPaymentRequest request)
            {
                // effectively, sets the Tran Result output of the payment flow, making available to EndTran normally
                engine.EndAsync().Wait();
                // EndAsync is waited on synchronously, so this call blocks until the engine
                // finishes, and only then does the state leave PaymentFlow.
                mgr.GotoState(TransactionState.TransActive);
                return request.CreateAcceptResponse();
            }

            public override UpdateDisplayResponse UpdateDisplay(UpdateDisplayRequest request)
            {
                // Once the engine reports PaymentComplete, a display update ends the payment
                // first; otherwise it takes the during-flow display path.
                if (engine.ActiveCallback == PaymentFlowEngineCallback.PaymentComplete)
                    return request.ConvertFailure<UpdateDisplayResponse>(EndPayment());

                return DoUpdateDisplayDuringFlow(request);
            }
        }
    }
}
