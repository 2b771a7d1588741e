/*
 * Drives a transaction session as a state machine. The public Dispatch methods take the
 * StateChangeSyncRoot lock, check or repair the client's tranCookie, and pass the request to an
 * Execute method. ExecuteHandler routes that request to the current CommandHandler state object,
 * which either answers or returns null after moving to another state; in the null case the same
 * request is sent to the new state. The private workers (SignOn, SignOff, BeginTrans,
 * UpdateDisplay, EndTrans) are reached from state handlers, change state and cookie, and then call
 * the abstract Impl hooks a subclass supplies. A payment flow engine kept in a field lets
 * DispatchWaitEvent block on events after the lock is released.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using WelsaLor.PoiDrivers;
using WelsaLor.TransFlow.States;

using static WelsaLor.ResourceStrings.ResourceStrings;

namespace WelsaLor.TransFlow
{
    public abstract partial class TransactionFlowManager
    {
        #region ListOfMagicNumbers
        // shared constants
        protected static readonly ResponseBase InvalidTranCookieError = new ResponseBase("E", "3148", This_Call_Does_Not_Accept_A_Trancookie);
        protected static readonly ResponseBase InvalidTransStateError = new ResponseBase("E", "3150", Command_Not_Valid_At_This_Point);
        protected static readonly ResponseBase DeviceBusyError = new ResponseBase("E", "3141", Device_Busy);
        protected static readonly ResponseBase NotSupportedError = new ResponseBase("E", "3140", Command_Not_Supported_By_This_Device);

        /// <summary>
        /// One static request object of each kind serves every command the code issues on its own,
        /// such as the implicit EndTrans a Dispatch method runs on a stale cookie, or the
        /// parameterless helpers on CommandHandler.
        /// </summary>
        protected static readonly BeginTransRequest ImplicitBeginTransRequest = new BeginTransRequest();

        protected static readonly EndTransRequest ImplicitEndTransRequest = new EndTransRequest();

        protected static readonly SignOnRequest ImplicitSignOnRequest = new SignOnRequest();

        protected static readonly SignOffRequest ImplicitSignOffRequest = new SignOffRequest();

        protected static readonly EndPaymentRequest ImplicitEndPaymentRequest = new EndPaymentRequest();
        #endregion

        // synchronization roots for state changes and event handling
        protected readonly object StateChangeSyncRoot = new object();
        protected readonly object EventSyncRoot = new object();

        public TransactionFlowManager(bool isOnline)
        {
            GotoState(isOnline ? TransactionState.Idle : TransactionState.Offline);
        }

        // 20-bit trancookie value; event sequence numbers start at the cookie shifted left by 8 bits
        protected int CurrentTranCookie { get; private set; }
        /// <summary>
        /// The largest 20-bit cookie gives 0xFFFFF &lt;&lt; 8 = 0xFFFFF00, which still fits in a
        /// positive int.
        /// </summary>
        protected int CurrentEventSeqnum { get; private set; }

        /// <summary>
        /// True in every state except Idle and Offline, so DeviceDisconnected and PaymentFlow both
        /// count as active.
        /// </summary>
        public bool IsTransactionActive
        {
            get
            {
                return CurrentState.State != TransactionState.Idle && CurrentState.State != TransactionState.Offline;
            }
        }

        /// <summary>
        /// Returns an error response only in the DeviceDisconnected state, and null tells the
        /// caller to go on. The workers call it before touching cookie or state, so a disconnected
        /// device keeps both unchanged.
        /// </summary>
        private T DoAsyncOperationChecks<T> (IRequestBase<T> request) where T: TransactionSessionResponseBase, new()
        {
            if(CurrentState.State == TransactionState.DeviceDisconnected)
                return request.CreateErrorResponse<T>("F", "3120", null);

            return null;
        }

        #region EventManager

        /// <summary>
        /// DEFUNCT: Use FlowEventManager instead
        /// </summary>
        [Obsolete("Defunct", true)]
        private FlowEventManager<TransactionEvent> _eventMgr { get; set; }

        /// <summary>
        /// DEFUNCT: Use FlowEventManager instead
        /// </summary>
        [Obsolete("Defunct", true)]
        private void InitializeEventManager()
        {
            lock (this.EventSyncRoot)
            {
                if (_eventMgr == null)
                {
                    _eventMgr = new FlowEventManager<TransactionEvent>(CurrentTranCookie << 8);
                    _eventMgr.EventsEnabled();
                }
                else
                {
                    _eventMgr.ClearPendingEvents();
                }
            }
        }
        /// <summary>
        /// DEFUNCT: Use FlowEventManager instead
        /// </summary>
        [Obsolete("Defunct", true)]
        private void DestroyEventManager()
        {
            lock (this.EventSyncRoot)
            {
                if (_eventMgr != null)
                {
                    _eventMgr.Dispose();
                    _eventMgr = null;
                }
            }
        }

        /// <summary>
        /// DEFUNCT: Use FlowEventManager instead
        /// </summary>
        [Obsolete("Defunct", true)]
        private void AcknowledgeEvent(int ackSequenceNumber)
        {
            TransactionEvent e;
            lock (EventSyncRoot)
            {
                e = _eventMgr.AcknowledgeEvent(ackSequenceNumber);
            }
            
            if(e != null)
            {
                LogMessage(LogLevel.Debug1, String.Format("Event #{0} ({1}) acknowledged", ackSequenceNumber, e.EventType));
            }
        }

        /// <summary>
        /// DEFUNCT: Use FlowEventManager instead
        /// </summary>
        [Obsolete("Defunct", true)]
        private bool IsEventQueued
        {
            get
            {
                return _eventMgr != null && _eventMgr.IsNewEventQueued;
            }
        }
        #endregion EventManager

        protected bool IsNewTrans
        {
            get
            {
                return _newTransStarted;
            }
        }

        /// <summary>
        /// With no argument, CallerMemberName supplies the calling member's name, and that name is
        /// returned unchanged.
        /// </summary>
        protected string GetCurrentMethod([CallerMemberName]string caller = null)
        {
            return caller;
        }

        #region TranCookie methods

        #region trancookie initialization
        /// <summary>
        /// Last value the cookie generator produced. It starts at 0 and only GetNextTranCookie
        /// advances it, so the first cookie issued is 64704.
        /// </summary>
        private int _nextTranCookie;

        private const int BeginTrans_InputCookie = -1;

        
        /// <summary>
        /// Holds the stale cookie a client last sent, as recorded by IsImplicitEndTranRequired, so
        /// the next generated cookie cannot equal it.
        /// </summary>
        private int ForbidTranCookie { get; set; }
        /// <summary>
        /// Adds 64704 and keeps the low 20 bits, skipping 0 and the forbidden cookie. 64704 is 64 ×
        /// 1011 with 1011 odd, so every cookie is a multiple of 64 and the sequence repeats only
        /// after 16384 steps. Example: 0 → 64704 → 129408, and the 17th step gives 1099968, which
        /// wraps to 51392.
        /// </summary>
        private void GetNextTranCookie()
        {
            do
            {
                _nextTranCookie = (_nextTranCookie + 64704) & 0xfffff;
                // zero is never a valid tran cookie
            } while(_nextTranCookie == ForbidTranCookie || _nextTranCookie == 0);

            CurrentTranCookie = _nextTranCookie;
            CurrentEventSeqnum = CurrentTranCookie << 8;
            // This flag is read by FillResponseCookie. It is cleared there, in DispatchBeginTrans
            // and at the start of IsImplicitEndTranRequired.
            _newTransStarted = true;
        }

        private bool _newTransStarted;

        /// <summary>
        /// Clears the new-transaction flag first so a flag left by an earlier command cannot reach
        /// this command's FillResponseCookie. A zero or mismatching cookie needs an implicit
        /// EndTrans, and it is stored in ForbidTranCookie so the next transaction gets a different
        /// value.
        /// </summary>
        protected bool IsImplicitEndTranRequired(ITransactionFlowRequest request)
        {
            _newTransStarted = false;
            if (this.IsInvalidTranCookie(request))
            {
                ForbidTranCookie = request.tranCookie;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Zero never counts as valid, even when CurrentTranCookie is 0 after
        /// DiscardCurrentTransaction. Once a transaction ends, every client cookie is rejected
        /// until BeginTrans issues a new one.
        /// </summary>
        protected bool IsInvalidTranCookie(ITransactionFlowRequest request)
        {
            int requestCookie = request.tranCookie;
            return requestCookie == 0 || requestCookie != this.CurrentTranCookie;
        }

        /// <summary>
        /// Writes the current cookie into the response only when the request cookie matched or this
        /// command started a transaction; otherwise the response keeps its own cookie. Example with
        /// a new transaction 64704: a request cookie of 129408 gets error code 3152 plus cookie
        /// 64704, while a request cookie of 0 gets cookie 64704 and no code.
        /// </summary>
        protected TResponse FillResponseCookie<TResponse>(TResponse response, int requestCookie) where TResponse : TransactionSessionResponseBase
        {
            if (_newTransStarted || requestCookie == CurrentTranCookie)
            {
                if (_newTransStarted && requestCookie != 0 && CurrentTranCookie != 0)
                {
                    response.ErrorCode = "3152";
                }
                response.tranCookie = this.CurrentTranCookie;
                _newTransStarted = false;
            }
            return response;
        }
        #endregion

        /// <summary>
        /// Overridden to try to obtain the signature again when the signature capture has been lost.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        protected abstract CompleteSignatureResponse CompleteSignatureImpl_Retry(CompleteSignatureRequest request);

        protected abstract EndTransResponse EndTransImpl(EndTransRequest request);

        /// <summary>
        /// This is called by BEFORE a new transaction is started via ExecuteBeginTrans so that any remaining
        /// incomplete transactions can be logged properly.
        /// </summary>
        public abstract void StartHybridPosRequest();

        /// <summary>
        /// Similarly to StartHybridPosRequest, this should be called when no further synchronous activity
        /// is expected within the current "request" context.
        /// </summary>
        public abstract void EndCurrentDisplayOperation();

        /// <summary>
        /// Causes a blocked "wait" to respond to invalid transition messages.
        /// </summary>
        public abstract void DeviceDisconnected();

        /// <summary>
        /// This is overriden to cancel YOSHI sync operations like signature capture, referral processing,
        /// connecting to a special service (ApplePay, Touch Card), and the like.
        /// </summary>
        protected abstract bool TryCancelSyncOperation();

        /// <summary>
        /// Setting the cookie to 0 makes IsInvalidTranCookie reject every client cookie afterwards.
        /// An override that skips this base leaves the old cookie valid.
        /// </summary>
        protected virtual void DiscardCurrentTransaction()
        {
            CurrentTranCookie = 0;
        }
        #endregion

        #region Performing State Tasks
        private TransactionState __currentState;
        private TransactionFlowManager.CommandHandler __currentStateHandler;

        /// <summary>
        /// Caps the handler calls for one command: ten null results that each change state end in
        /// the loop error.
        /// </summary>
        private const int ExecuteHandlerFailsafeLimit = 10;

        /// <summary>
        /// Calls the handler for the current state until it returns a response, following the state
        /// changes signalled by null results.
        /// </summary>
        /// <returns></returns>
        protected TResponse ExecuteHandler<TRequest, TResponse>(TRequest request, Func<TRequest, TResponse> handler, [CallerMemberName] string caller=null) where TRequest : IRequestBase<TResponse> where TResponse : TransactionStateResponseBase
        {
            for (int failsafe = 0; failsafe < ExecuteHandlerFailsafeLimit; ++failsafe)
            {
                // beforeState is the handler object, not the enum. GotoState builds a new handler
                // even for the same TransactionState, so re-entering the current state still
                // counts as a change.
                var beforeState = this.CurrentState;

                LogMessage(LogLevel.Debug1, "ExecuteHandler: {0} in state {1}", caller, beforeState.StateName);

                // The lambdas from the Execute methods read CurrentState on each call, so after a
                // transition the same request goes to the new state's handler.
                var result = handler(request);

                if (result != null)
                    return result;

                // if result is null, the response is a transition ONLY, so keep going
                // with the new state requested...

                // ensure dumb implementation did not forget to change state for these null responses
                // or at least verify transition methods are good citizens...
                if (this.CurrentState == beforeState)
                {
                    LogMessage(LogLevel.Critical, "ExecuteHandler for {0} in state {1}: Handler returned null without changing state!", caller, CurrentState.StateName);
                    return request.CreateErrorResponse<TResponse>("F", "3136", State_Machine_Malfunction_Lockup);
                }
            }

            LogMessage(LogLevel.Critical, "ExecuteHandler for {0} in state {1}: Too many state changes encountered!", caller, CurrentState.StateName);
            return request.CreateErrorResponse<TResponse>("F", "3136", State_Machine_Malfunction_Loop);
        }
        
        /// <summary>
        /// Executes client request for sign on
        /// </summary>
        public SignOnResponse ExecuteSignOn(SignOnRequest request)
        {
            // The Execute methods take no lock themselves. The Dispatch methods hold
            // StateChangeSyncRoot around them, and the workers reached from state handlers lock it
            // again, which lock allows on the same thread.
            return ExecuteHandler(request, r => CurrentState.SignOn(r));
        }

        /// <summary>
        /// Executes client request for sign off
        /// </summary>
        public SignOffResponse ExecuteSignOff(SignOffRequest request)
        {
            return ExecuteHandler(request, r => CurrentState.SignOff(r));
        }

        /// <summary>
        /// Executes client request for begin trans
        /// </summary>
        public BeginTransResponse ExecuteBeginTrans(BeginTransRequest request)
        {
            return ExecuteHandler(request, r => CurrentState.BeginTrans(r));
        }

        /// <summary>
        /// Executes client request for begin read
        /// </summary>
        public BeginReadResponse ExecuteBeginRead(BeginReadRequest request)
        {
            return ExecuteHandler(request, r => CurrentState.BeginRead(r));
        }

        /// <summary>
        /// Executes client request for begin payment
        /// </summary>
        public BeginPaymentResponse ExecuteBeginPayment(BeginPaymentRequest request)
        {
            return ExecuteHandler(request, r => CurrentState.BeginPayment(r));
        }

        /// <summary>
        /// Executes client request for update display
        /// </summary>
        public UpdateDisplayResponse ExecuteUpdateDisplay(UpdateDisplayRequest request)
        {
            return ExecuteHandler(request, r => CurrentState.UpdateDisplay(r));
        }

        /// <summary>
        /// Executes client request for complete referral
        /// </summary>
        public CompleteReferralResponse ExecuteCompleteReferral(CompleteReferralRequest request)
        {
            return ExecuteHandler(request, r => CurrentState.CompleteReferral(r));
        }

        /// <summary>
        /// executes client request for complete signature
        /// </summary>
        public CompleteSignatureResponse ExecuteCompleteSignature(CompleteSignatureRequest request)
        {
            return ExecuteHandler(request, r => CurrentState.CompleteSignature(r));
        }

        /// <summary>
        /// executes client request for abort
        /// </summary>
        public AbortFlowResponse ExecuteAbortFlow(AbortFlowRequest request)
        {
            return ExecuteHandler(request, r => CurrentState.AbortFlow(r));
        }

        /// <summary>
        /// Executes client request for end trans
        /// </summary>
        public EndTransResponse ExecuteEndTrans(EndTransRequest request)
        {
            return ExecuteHandler(request, r => CurrentState.EndTrans(r));
        }

        /// <summary>
        /// Executes client request for end payment
        /// </summary>
        public EndPaymentResponse ExecuteEndPayment(EndPaymentRequest request)
        {
            return ExecuteHandler(request, r => CurrentState.EndPayment(r));
        }

        /// <summary>
        /// The flow must be stored before GotoState, because PaymentFlow.OnEntered fetches the
        /// engine through GetCurrentFlow. A null engine leaves state and flow untouched and returns
        /// false, which DoStartPaymentFlow turns into NotSupportedError.
        /// </summary>
        protected bool StartPaymentFlow()
        {
            AlsaNiaFlowEngine flow = CreatePaymentFlowEngine();
            if (flow == null)
                return false;

            SetCurrentFlow(flow);
            GotoState(TransactionState.PaymentFlow);
            return true;
        }

        protected CommandHandler CurrentState => __currentStateHandler;

        /// <summary>
        /// Shuts down the current command handler, performs the "OnExit" event, and then performs the "OnEnter" event after
        /// updating current state + state handler variable values.
        /// </summary>
        /// <param name="newState"></param>
        protected void GotoState(TransactionState newState)
        {
            // Builds a fresh handler through the CommandHandler router. A state missing from the
            // router throws before the old state is exited.
            var newStateHandler = CommandHandler.GetCommandHandler(newState, this);
            GotoState(newStateHandler);
        }

        /// <summary>
        /// OnExit runs while the old handler is still current, and OnEntered runs after both fields
        /// point at the new one. The first call, from the constructor, has no old handler, so
        /// nothing is exited or logged and OnEntered receives null.
        /// </summary>
        protected void GotoState(CommandHandler newState)
        {
            CommandHandler oldState = __currentStateHandler;
            if (oldState != null)
            {
                oldState.Notify_Exit(newState);
                LogMessage(LogLevel.Debug1, $"Transitioning from {oldState.State} to {newState.State}");
            }
            __currentState = newState.State;
            __currentStateHandler = newState;
            newState.Notify_Enter(oldState);
        }
        #endregion


        #region Abstract methods used to supply YOSHI-specific implementations
        private IFlowEngine _currentFlow;

        /// <summary>
        /// CompareExchange with null as both value and comparand never changes the field, but
        /// returns its current value as an atomic, fully fenced read.
        /// </summary>
        private IFlowEngine GetCurrentFlow()
        {
            return Interlocked.CompareExchange(ref _currentFlow, null, null);
        }

        private T GetCurrentFlow<T>() where T : class, IFlowEngine
        {
            return GetCurrentFlow() as T;
        }

        /// <summary>
        /// Disposes the previous engine before replacing it, so an engine must not be used after a
        /// new flow is set.
        /// </summary>
        private void SetCurrentFlow(IFlowEngine flow)
        {
            if (_currentFlow != null)
                _currentFlow.Dispose();

            _currentFlow = flow;
        }

        protected abstract AlsaNiaFlowEngine CreatePaymentFlowEngine();

        /// <summary>
        /// Returning null lets PaymentFlow.BeginPayment go on to the engine; a non-null response is
        /// turned into a BeginPayment error response.
        /// </summary>
        protected virtual ResponseBase OnBeginPaymentCalled(BeginPaymentRequest request)
        {
            // Allow hooks to be implemented here as necessary to do things upon exclusion to the operation
            // but before an accept response is provided and the payment flow is started.

            // primarily this is important in the payment/read flows since the command comes "in bulk" instead
            // of the read being separated from the actual begin payment operation.  This hook allows for
            // stuff like touch card or Apple Pay initialization that is needed BEFORE the "begin payment" method
            // returns an affirmative response, otherwise you run into timing problems in the client app.
            return null;
        }

        #endregion

        #region Command handlers
        /// <summary>
        /// Lower values are more severe: Critical is 1 and the Debug levels run from 6 to 9.
        /// </summary>
        protected enum LogLevel { Critical = 1, Error = 2, Warning = 3, Information = 4, Verbose = 5, Debug1 = 6, Debug2 = 7, Debug3 = 8, Debug4 = 9 };

        protected abstract void LogMessage(LogLevel level, string message);
        protected abstract void LogMessage(LogLevel level, string message, params object[] parameters);

        protected abstract SignOnResponse SignOnImpl(SignOnRequest request);

        /// <summary>
        /// Moves to Idle before calling SignOnImpl, so the state changes even if the hook reports
        /// failure. lock is reentrant, so this does not block when a Dispatch method on the same
        /// thread already holds StateChangeSyncRoot.
        /// </summary>
        private SignOnResponse SignOn(SignOnRequest request)
        {
            lock (StateChangeSyncRoot)
            {
                GotoState(TransactionState.Idle);

                return SignOnImpl(request);
            }
        }

        protected abstract SignOffResponse SignOffImpl(SignOffRequest request);

        /// <summary>
        /// Moves to Offline before SignOffImpl runs, whatever the hook returns.
        /// </summary>
        private SignOffResponse SignOff(SignOffRequest request)
        {
            lock (StateChangeSyncRoot)
            {
                GotoState(TransactionState.Offline);

                return SignOffImpl(request);
            }
        }

        protected abstract BeginTransResponse BeginTransImpl(BeginTransRequest request);

        /// <summary>
        /// A disconnected device is refused before anything changes. Otherwise a new cookie is
        /// issued and the state becomes TransActive before BeginTransImpl runs, so both stand even
        /// if the hook fails.
        /// </summary>
        private BeginTransResponse BeginTrans(BeginTransRequest request)
        {
            lock (StateChangeSyncRoot)
            {
                var bad = DoAsyncOperationChecks(request);
                if (bad != null)
                    return bad;

                GetNextTranCookie();
                GotoState(TransactionState.TransActive);

                return BeginTransImpl(request);
            }
        }

        [Obsolete]
        private BeginReadResponse BeginRead(BeginReadRequest request)
        {
            throw new NotSupportedException();
        }

        [Obsolete]
        private BeginPaymentResponse BeginPayment(BeginPaymentRequest request)
        {
            throw new NotSupportedException();
        }

        protected abstract UpdateDisplayResponse UpdateDisplayImpl(UpdateDisplayRequest request);

        /// <summary>
        /// Apart from the disconnected check this changes no state; the answer is whatever
        /// UpdateDisplayImpl returns.
        /// </summary>
        private UpdateDisplayResponse UpdateDisplay(UpdateDisplayRequest request)
        {
            lock (StateChangeSyncRoot)
            {
                var bad = DoAsyncOperationChecks(request);
                if (bad != null)
                    return bad;

                return UpdateDisplayImpl(request);
            }
        }

        protected abstract UpdateDisplayResponse UpdateDisplayDuringFlowImpl(UpdateDisplayRequest request);

        /// <summary>
        /// Same check as UpdateDisplay, but it calls the during-flow hook, which PaymentFlow uses
        /// while its engine runs.
        /// </summary>
        private UpdateDisplayResponse UpdateDisplayDuringFlow(UpdateDisplayRequest request)
        {
            lock (StateChangeSyncRoot)
            {
                var bad = DoAsyncOperationChecks(request);
                if (bad != null)
                    return bad;

                return UpdateDisplayDuringFlowImpl(request);
            }
        }

        [Obsolete("defunct", true)]
        private CompleteSignatureResponse CompleteSignature(CompleteSignatureRequest request)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns a response in only two cases: an error when there is no flow, or a resent event
        /// for the client's sequence number. Null means the caller must go on to a blocking wait,
        /// and because no flow yields an error, WaitEvent is never reached with a null flow.
        /// </summary>
        private WaitEventResponse CheckRetransmitEvent(IFlowEngine currentFlow, WaitEventRequest request)
        {
            if (currentFlow == null)
            {
                return request.CreateErrorResponse<WaitEventResponse>("E", "3150", No_Flow_Active);
            }

            // this is the NEW increment event
            TransactionEvent nextEvent;
            int nextEventSeqNum;
            if (currentFlow.CheckRetransmitEvent(request.SequenceNumber, out nextEvent, out nextEventSeqNum))
            {
                return CreateEventResponse(request, nextEvent, nextEventSeqNum);
            }

            return null;
        }

        /// <summary>
        /// Runs outside StateChangeSyncRoot and may block until request.TimeoutMs passes or the
        /// token is cancelled. A false result becomes a timeout error, and true with no event
        /// becomes an error saying no events are possible.
        /// </summary>
        private WaitEventResponse WaitEvent(IFlowEngine currentFlow, WaitEventRequest request)
        {
            // Do async portion
            TransactionEvent nextEvent;
            int nextEventSeqNum;
            if (!currentFlow.WaitForEvent(request.TimeoutMs, request.CancellationToken, out nextEvent, out nextEventSeqNum))
            {
                return request.CreateErrorResponse<WaitEventResponse>("F", "3128", Wait_Timed_Out);
            }

            if (nextEvent == null)
            {
                return request.CreateErrorResponse<WaitEventResponse>("E", "3150", No_Events_Possible_At_This_Time);
            }

            return CreateEventResponse(request, nextEvent, nextEventSeqNum);
        }

        [Obsolete("Do not use this", true)]
        private AbortFlowResponse AbortFlow(AbortFlowRequest request)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Clears the cookie and returns to Idle before EndTransImpl runs, so the old cookie is
        /// invalid even if the hook fails. Only a disconnected device stops this.
        /// </summary>
        private EndTransResponse EndTrans(EndTransRequest request)
        {
            lock (StateChangeSyncRoot)
            {
                var bad = DoAsyncOperationChecks(request);
                if (bad != null)
                    return bad;

                DiscardCurrentTransaction();

                GotoState(TransactionState.Idle);

                return EndTransImpl(request);
            }
        }
        #endregion

        #region public command interface for tests to get stuff dispatched
        public SignOnResponse DispatchSignOn(SignOnRequest request)
        {
            lock (StateChangeSyncRoot)
            {
                return ExecuteSignOn(request);
            }
        }

        public SignOffResponse DispatchSignOff(SignOffRequest request)
        {
            lock (StateChangeSyncRoot)
            {
                return ExecuteSignOff(request);
            }
        }

        public BeginTransResponse DispatchBeginTrans(BeginTransRequest request)
        {
            lock (StateChangeSyncRoot)
            {
                // The response carries whatever cookie is current after the command, new or not.
                // The flag is cleared here because FillResponseCookie is not used on this path.
                var rsp = ExecuteBeginTrans(request);
                rsp.tranCookie = CurrentTranCookie;
                _newTransStarted = false;

                return rsp;
            }
        }

        /// <summary>
        /// Only a decision of exactly "A" succeeds; any other value, null included, counts as
        /// failure in Failed.
        /// </summary>
        protected static bool Succeeded(ResponseBase rsp)
        {
            return rsp.Decision == "A";
        }

        protected static bool Failed(ResponseBase rsp)
        {
            return rsp.Decision != "A";
        }

        public BeginReadResponse DispatchBeginRead(BeginReadRequest request)
        {
            lock (StateChangeSyncRoot)
            {
                // A zero or stale cookie first ends the current transaction through the state
                // machine, and a failed end answers the command with the recovery error. On
                // success the request cookie is set to 0, so FillResponseCookie sets no 3152 code
                // if a new transaction starts.
                if (IsImplicitEndTranRequired(request))
                {
                    TransactionSessionResponseBase implicitEnd = ExecuteEndTrans(ImplicitEndTransRequest);
                    if (Failed(implicitEnd))
                        return Mixin.InvalidCookieRecoveryFailed<BeginReadResponse>(request, implicitEnd);

                    // try again now that we restarted session
                    request.tranCookie = 0;
                }

                // The cookie argument is read after ExecuteBeginRead returns, so
                // FillResponseCookie compares any value a handler wrote into request.tranCookie,
                // such as the one DoBeginTransIfNonMatchingCookie copies in.
                return FillResponseCookie(ExecuteBeginRead(request), request.tranCookie);
            }
        }

        public BeginPaymentResponse DispatchBeginPayment(BeginPaymentRequest request)
        {
            lock (StateChangeSyncRoot)
            {
                if (IsImplicitEndTranRequired(request))
                {
                    // if I is set, then required trancookie is already stored in the request.
                    if (request.IsOptionSet('I'))
                    {
                        return this.FillResponseCookie(request.CreateErrorResponse<BeginPaymentResponse>(InvalidTranCookieError), request.tranCookie);
                    }

                    TransactionSessionResponseBase implicitEnd = ExecuteEndTrans(ImplicitEndTransRequest);
                    if (Failed(implicitEnd))
                        return Mixin.InvalidCookieRecoveryFailed<BeginPaymentResponse>(request, implicitEnd);

                    // try again now that we restarted session
                    request.tranCookie = 0;
                }

                return FillResponseCookie(ExecuteBeginPayment(request), request.tranCookie);
            }
        }

        public UpdateDisplayResponse DispatchUpdateDisplay(UpdateDisplayRequest request)
        {
            lock (StateChangeSyncRoot)
            {
                if (IsImplicitEndTranRequired(request))
                {
                    TransactionSessionResponseBase implicitEnd = ExecuteEndTrans(ImplicitEndTransRequest);
                    if (Failed(implicitEnd))
                        return Mixin.InvalidCookieRecoveryFailed<UpdateDisplayResponse>(request, implicitEnd);

                    // try again now that we restarted session
                    request.tranCookie = 0;
                }

                return FillResponseCookie(ExecuteUpdateDisplay(request), request.tranCookie);
            }
        }

        public CompleteReferralResponse DispatchCompleteReferral(CompleteReferralRequest request)
        {
            lock (StateChangeSyncRoot)
            {
                // Referral, signature and end-payment commands are refused at once on a zero or
                // stale cookie, with no implicit EndTrans attempted.
                if (IsInvalidTranCookie(request))
                {
                    return request.CreateErrorResponse<CompleteReferralResponse>("E", "3148", Invalid_Tran_Cookie);
                }

                return FillResponseCookie(ExecuteCompleteReferral(request), request.tranCookie);
            }
        }

        public CompleteSignatureResponse DispatchCompleteSignature(CompleteSignatureRequest request)
        {
            lock (StateChangeSyncRoot)
            {
                if (IsInvalidTranCookie(request))
                {
                    return request.CreateErrorResponse<CompleteSignatureResponse>(InvalidTranCookieError);
                }

                return FillResponseCookie(ExecuteCompleteSignature(request), request.tranCookie);
            }
        }

        public WaitEventResponse DispatchWaitEvent(WaitEventRequest request)
        {
            IFlowEngine currentFlow;
            WaitEventResponse retxData = null;
            // Only the cookie check, the retransmit check and the state's before-wait hook run
            // under the lock. The possibly long WaitEvent runs after release, so other Dispatch
            // calls can proceed meanwhile, and it uses the engine captured here.
            lock (StateChangeSyncRoot)
            {
                if (IsInvalidTranCookie(request))
                {
                    return request.CreateErrorResponse<WaitEventResponse>(InvalidTranCookieError);
                }

                currentFlow = GetCurrentFlow();
                retxData = CheckRetransmitEvent(currentFlow, request);
                if (retxData == null)
                {
                    // Called only when nothing was resent, so PaymentFlow advances its command
                    // stage just before a real wait.
                    CurrentState.Notify_BeforeWaitEvent();
                }
            }

            var rsp = retxData ?? WaitEvent(currentFlow, request);

            // The response echoes the client's cookie, not CurrentTranCookie.
            rsp.tranCookie = request.tranCookie;
            return rsp;
        }

        public AbortFlowResponse DispatchAbortFlow(AbortFlowRequest request)
        {
            lock (StateChangeSyncRoot)
            {
                // A zero cookie is accepted here, but a nonzero cookie must match the current one.
                if (IsInvalidTranCookie(request) && request.tranCookie != 0)
                {
                    return request.CreateErrorResponse<AbortFlowResponse>(InvalidTranCookieError);
                }

                return FillResponseCookie(ExecuteAbortFlow(request), request.tranCookie);
            }
        }

        public EndTransResponse DispatchEndTrans(EndTransRequest request)
        {
            lock (StateChangeSyncRoot)
            {
                return ExecuteEndTrans(request);
            }
        }

        public EndPaymentResponse DispatchEndPayment(EndPaymentRequest request)
        {
            lock (StateChangeSyncRoot)
            {
                if (IsInvalidTranCookie(request))
                {
                    return request.CreateErrorResponse<EndPaymentResponse>("E", "3148", Invalid_Tran_Cookie);
                }

                return FillResponseCookie(ExecuteEndPayment(request), request.tranCookie);
            }
        }
        #endregion

        #region private workers

        /// <summary>
        /// Builds an accept response carrying the event's type and data and the sequence number the
        /// flow assigned.
        /// </summary>
        private WaitEventResponse CreateEventResponse(WaitEventRequest request, TransactionEvent e, int seqnum)
        {
            var rsp = request.CreateAcceptResponse();
            rsp.EventType = e.EventType;
            rsp.EventData = e.EventData;
            rsp.SequenceNumber = seqnum;

            return rsp;
        }
        #endregion
    }
}
