/*
 * Defines the base for every transaction state: a router maps each TransactionState to a factory
 * that builds a fresh handler bound to the manager. Each command method answers with an
 * invalid-state error unless a state overrides it. The Do helpers let overrides reach the
 * manager's private workers, which change state and cookie under StateChangeSyncRoot.
 * Parameterless helpers replay a command on this handler with the shared implicit requests. The
 * Then-Continue helpers run a prerequisite command, then the real one, stopping on a failed
 * decision. The manager calls the Notify methods around transitions and before a wait.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using WelsaLor.PoiDrivers;
using WelsaLor.TransFlow.States;

namespace WelsaLor.TransFlow
{
    public abstract partial class TransactionFlowManager
    {
        #region CommandHandler abstract base class
        public abstract class CommandHandler
        {
            /// <summary>
            /// The owning manager; as a nested class, a handler can call its private workers and
            /// GotoState through this field.
            /// </summary>
            protected readonly TransactionFlowManager mgr;
            public abstract TransactionState State { get; }
            /// <summary>
            /// Holds one factory per state listed. Asking for a state missing here makes the
            /// dictionary indexer throw KeyNotFoundException.
            /// </summary>
            private static readonly Dictionary<TransactionState, Func<TransactionFlowManager, CommandHandler>> Router = new Dictionary<TransactionState, Func<TransactionFlowManager, CommandHandler>>()
            {
                {TransactionState.Offline, o => new States.Offline(o)},
                {TransactionState.Idle, o => new Idle(o)},
                {TransactionState.TransActive, o => new TransActive(o)},
                {TransactionState.CardRead, o => new CardRead(o)},
                {TransactionState.WaitingForRead, o => new WaitingForRead(o)},
                {TransactionState.WaitingForPaymentCommand, o => new WaitingForPaymentCommand(o)},
                {TransactionState.AuthorizationProcessing, o => new AuthorizationProcessing(o)},
                {TransactionState.ReferralProcessing, o => new ReferralProcessing(o)},
                {TransactionState.SignatureProcessing, o => new SignatureProcessing(o)},
                {TransactionState.PaymentApproved, o => new PaymentApproved(o)},
                {TransactionState.OperationFailed, o => new OperationFailed(o)},
                {TransactionState.DeviceDisconnected, o => new DeviceDisconnected(o)},
                { TransactionState.PaymentFlow, o => new PaymentFlow(o) }
            };

            protected CommandHandler(TransactionFlowManager owner)
            {
                mgr = owner;
            }

            /// <summary>
            /// Runs the factory on every call, so no handler is reused and per-state fields such as
            /// PaymentFlow's stage start fresh on each entry.
            /// </summary>
            public static CommandHandler GetCommandHandler(TransactionState state, TransactionFlowManager owner)
            {
                return Router[state](owner);
            }

            /// <summary>
            /// The manager calls these internal Notify methods; states change behaviour by
            /// overriding the protected On hooks they forward to.
            /// </summary>
            internal void Notify_Enter(CommandHandler oldState)
            {
                OnEntered(oldState);
            }

            internal void Notify_BeforeWaitEvent()
            {
                OnBeforeWaitEvent();
            }

            internal void Notify_Exit(CommandHandler newState)
            {
                OnExit(newState);
            }

            protected virtual void OnEntered(CommandHandler oldState)
            {
            }

            protected virtual void OnBeforeWaitEvent()
            {
            }

            protected virtual void OnExit(CommandHandler newState)
            {
            }

            [Obsolete]
            public virtual bool CanRaiseEvents
            {
                get { return false; }
            }

            /// <summary>
            /// PaymentFlow adds engine state and stage to this name, and ExecuteHandler logs it on
            /// every pass.
            /// </summary>
            public virtual string StateName
            {
                get { return State.ToString(); }
            }

            [Obsolete]
            protected BeginReadResponse DoBeginRead(BeginReadRequest request)
            {
                throw new NotSupportedException();
            }

            [Obsolete]
            protected BeginPaymentResponse DoBeginPayment(BeginPaymentRequest request)
            {
                throw new NotSupportedException();
            }

            public virtual SignOnResponse SignOn(SignOnRequest request)
            {
                // Unless a state overrides it, each command is answered with
                // InvalidTransStateError, so a state overrides only the commands it accepts.
                return UnsupportedTransition(request);
            }

            public virtual SignOffResponse SignOff(SignOffRequest request)
            {
                return UnsupportedTransition(request);
            }

            public virtual BeginTransResponse BeginTrans(BeginTransRequest request)
            {
                return UnsupportedTransition(request);
            }

            public virtual BeginReadResponse BeginRead(BeginReadRequest request)
            {
                return this.UnsupportedTransition(request);
            }

            public virtual BeginPaymentResponse BeginPayment(BeginPaymentRequest request)
            {
                return this.UnsupportedTransition(request);
            }

            public virtual UpdateDisplayResponse UpdateDisplay(UpdateDisplayRequest request)
            {
                return UnsupportedTransition(request);
            }

            public virtual CompleteReferralResponse CompleteReferral(CompleteReferralRequest request)
            {
                return UnsupportedTransition(request);
            }

            public virtual CompleteSignatureResponse CompleteSignature(CompleteSignatureRequest request)
            {
                return UnsupportedTransition(request);
            }

            public virtual AbortFlowResponse AbortFlow(AbortFlowRequest request)
            {
                return UnsupportedTransition(request);
            }

            public virtual EndTransResponse EndTrans(EndTransRequest request)
            {
                return UnsupportedTransition(request);
            }

            public virtual EndPaymentResponse EndPayment(EndPaymentRequest request)
            {
                return UnsupportedTransition(request);
            }

            protected SignOnResponse DoSignOn(SignOnRequest request)
            {
                // The Do helpers call the manager's workers directly rather than the current
                // state. An override uses them once it accepts a command, and the worker then
                // performs the state change.
                return mgr.SignOn(request);
            }

            protected SignOffResponse DoSignOff(SignOffRequest request)
            {
                return mgr.SignOff(request);
            }

            protected BeginTransResponse DoBeginTrans(BeginTransRequest request)
            {
                return mgr.BeginTrans(request);
            }

            protected TResponse DoStartPaymentFlow<TResponse>(IRequestBase<TResponse> request) where TResponse : ResponseBase
            {
                // Null after entering PaymentFlow makes ExecuteHandler send the same request to
                // the new PaymentFlow handler. If no engine can be created, the command is
                // answered with NotSupportedError.
                if (mgr.StartPaymentFlow())
                    return null;

                return request.CreateErrorResponse<TResponse>(NotSupportedError);
            }

            protected UpdateDisplayResponse DoUpdateDisplay(UpdateDisplayRequest request)
            {
                return mgr.UpdateDisplay(request);
            }

            protected UpdateDisplayResponse DoUpdateDisplayDuringFlow(UpdateDisplayRequest request)
            {
                return mgr.UpdateDisplayDuringFlow(request);
            }

            [Obsolete]
            protected CompleteReferralResponse DoCompleteReferral(CompleteReferralRequest request)
            {
                throw new NotSupportedException();
            }

            [Obsolete]
            protected CompleteSignatureResponse DoCompleteSignature(CompleteSignatureRequest request)
            {
                throw new NotSupportedException();
            }

            [Obsolete]
            protected AbortFlowResponse DoAbortFlow(AbortFlowRequest request)
            {
                throw new NotSupportedException();
            }

            protected EndTransResponse DoEndTrans(EndTransRequest request)
            {
                return mgr.EndTrans(request);
            }

            // Utility
            protected T UnsupportedTransition<T>(IRequestBase<T> request) where T : TransactionSessionResponseBase
            {
                // Builds the error from the shared response, so the decision, code and text match
                // every other invalid-state answer.
                return request.CreateErrorResponse<T>(InvalidTransStateError);
            }

            protected T InvalidTranCookie<T>(IRequestBase<T> request) where T : TransactionSessionResponseBase
            {
                return request.CreateErrorResponse<T>(InvalidTranCookieError);
            }

            protected T DeviceBusy<T>(IRequestBase<T> request) where T : TransactionSessionResponseBase
            {
                return request.CreateErrorResponse<T>(DeviceBusyError);
            }

            protected T NoOp<T>(IRequestBase<T> request) where T : TransactionSessionResponseBase
            {
                // Answers with an accept response and changes nothing.
                return request.CreateAcceptResponse();
            }

            public SignOffResponse SignOff()
            {
                // The parameterless forms call this handler's own override directly, not through
                // ExecuteHandler. A null, transition-only result is returned to the caller as it
                // is and is not retried.
                return SignOff(ImplicitSignOffRequest);
            }

            public SignOnResponse SignOn()
            {
                return SignOn(ImplicitSignOnRequest);
            }

            public BeginTransResponse BeginTrans()
            {
                return BeginTrans(ImplicitBeginTransRequest);
            }

            public EndTransResponse EndTrans()
            {
                return EndTrans(ImplicitEndTransRequest);
            }

            public EndPaymentResponse EndPayment()
            {
                return EndPayment(ImplicitEndPaymentRequest);
            }

            // Composite commands utilities
            protected TResponse ExecutePrereq<TRequest, TResponse>(Func<ResponseBase> prereqHandler, Func<ResponseBase, TResponse> failureConverter) where TResponse : ResponseBase
            {
                // Null means the prerequisite was accepted and the caller goes on; a failed result
                // is converted to the caller's response type.
                ResponseBase result = prereqHandler();
                if (Failed(result))
                {
                    return failureConverter(result);
                }

                return null;
            }

            protected TResponse DoBeginTransIfNonMatchingCookie<TRequest, TResponse>(Func<TRequest, TResponse> ifBadCookie, Func<TRequest, TResponse> ifGoodCookie, TRequest request) where TRequest : ITransactionFlowRequest, IRequestBase<TResponse> where TResponse : ResponseBase
            {
                // Only a cookie of 0 takes the first branch; any nonzero value, matching or not,
                // goes to ifGoodCookie. For 0, this state's BeginTrans runs first and its response
                // cookie is copied into the request before ifBadCookie sees it.
                if (request.tranCookie == 0)
                {
                    var beginTransResponse = this.BeginTrans();
                    if (Failed(beginTransResponse))
                        return request.ConvertFailure<TResponse>(beginTransResponse);

                    // new BeginTrans - still call through but set the cookie first
                    request.tranCookie = beginTransResponse.tranCookie;

                    return ifBadCookie(request);
                }
                else
                {
                    return ifGoodCookie(request);
                }
            }

            protected TResponse ErrorIfNonMatchingCookie<TRequest, TResponse>(Func<TRequest, TResponse> ifGoodCookie, TRequest request)
            {
                return ifGoodCookie(request);
            }

            // does ANOTHER sign on, continues ONLY on accept
            protected TResponse DoSignOnThenContinue<TRequest, TResponse>(Func<TRequest, TResponse> continuation, TRequest request) where TRequest : IRequestBase<TResponse> where TResponse : TransactionSessionResponseBase, new()
            {
                // SignOn here is this handler's own override with a fresh request. If it moves the
                // manager to another state, the continuation is still the delegate the caller
                // passed.
                var rsp = SignOn(new SignOnRequest());
                if (rsp.Decision != "A")
                {
                    return TransformResponse<TResponse>(request, rsp);
                }

                return continuation(request);
            }

            // does a begin trans, continues ONLY on accept
            protected TResponse DoBeginTransThenContinue<TRequest, TResponse>(Func<TRequest, TResponse> continuation, TRequest request) where TRequest : IRequestBase<TResponse> where TResponse : TransactionSessionResponseBase, new()
            {
                var rsp = BeginTrans(new BeginTransRequest());
                if (rsp.Decision != "A")
                {
                    return TransformResponse<TResponse>(request, rsp);
                }

                return continuation(request);
            }

            /// <summary>
            /// Same pattern as the other Then-Continue helpers, with this handler's AbortFlow as
            /// the prerequisite; any decision other than "A" stops before the continuation.
            /// </summary>
            protected TResponse DoAbortFlowThenContinue<TRequest, TResponse>(Func<TRequest, TResponse> continuation, TRequest request) where TRequest : IRequestBase<TResponse> where TResponse : TransactionSessionResponseBase, new()
            {
                var rsp = AbortFlow(new AbortFlowRequest());
                if (rsp.Decision != "A")
                {
                    return TransformResponse<TResponse>(request, rsp);
                }

                return continuation(request);
            }

            protected TResponse DoEndTransThenContinue<TRequest, TResponse>(Func<TRequest, TResponse> continuation, TRequest request) where TRequest : IRequestBase<TResponse> where TResponse : TransactionSessionResponseBase, new()
            {
                // The prerequisite EndTrans is this handler's override; a non-"A" decision is
                // wrapped as the original command's error.
                var rsp = EndTrans(new EndTransRequest());
                if (rsp.Decision != "A")
                {
                    return TransformResponse<TResponse>(request, rsp);
                }

                return continuation(request);
            }

            /// <summary>
            /// Turns a failed response from another command into an error response of the type the
            /// original request expects.
            /// </summary>
            private static TResponse TransformResponse<TResponse>(IRequestBase<TResponse> request, ResponseBase intermediateResponse) where TResponse : TransactionSessionResponseBase
            {
                return request.CreateErrorResponse<TResponse>(intermediateResponse);
            }
        }
        #endregion
    }
}
