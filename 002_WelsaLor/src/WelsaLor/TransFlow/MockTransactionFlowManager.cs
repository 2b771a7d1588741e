/*
 * Runs a transaction flow manager with no device behind it. Every sign-on, sign-off, transaction,
 * display and signature request is accepted at once, and log text goes to the console. The base
 * class calls CreatePaymentFlowEngine, which stores an in-memory engine. Engine and
 * PostEventFromUI rely on that engine existing. UI code posts events into the engine's queue.
 * WaitForEvent dequeues them and, under the owner's StateChangeSyncRoot lock, moves the manager to
 * the state each event carries. Referral and signature events mark the engine as blocked until the
 * matching Complete call clears the mark.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MsrLib;

namespace WelsaLor.TransFlow
{
    public class MockTransactionFlowManager : TransactionFlowManager
    {
        /// <summary>
        /// Null until the base class calls CreatePaymentFlowEngine.
        /// </summary>
        private MockPaymentFlowEngine _mockEngine;

        public MockTransactionFlowManager(bool isOnline)
            : base(isOnline)
        {
        }

        /// <summary>
        /// Declared with new to expose the base value publicly. A call through a base-typed
        /// reference binds to the base member instead.
        /// </summary>
        public new CommandHandler CurrentState
        {
            get
            {
                return base.CurrentState;
            }
        }

        /// <summary>
        /// The level is ignored. Every message is written to the console.
        /// </summary>
        protected override void LogMessage(LogLevel level, string message)
        {
            Console.WriteLine(message);
        }

        protected override void LogMessage(LogLevel level, string message, params object[] parameters)
        {
            // The parameters are applied with composite formatting, so braces in message must be
            // valid placeholders.
            Console.WriteLine(message, parameters);
        }

        public new int CurrentTranCookie
        {
            get
            {
                return base.CurrentTranCookie;
            }
        }

        /// <summary>
        /// Each Impl override returns an accept response built from its request, with no
        /// processing.
        /// </summary>
        protected override SignOnResponse SignOnImpl(SignOnRequest request)
        {
            return request.CreateAcceptResponse<SignOnResponse>();
        }

        protected override SignOffResponse SignOffImpl(SignOffRequest request)
        {
            return request.CreateAcceptResponse<SignOffResponse>();
        }

        protected override BeginTransResponse BeginTransImpl(BeginTransRequest request)
        {
            return request.CreateAcceptResponse<BeginTransResponse>();
        }

        protected override CompleteSignatureResponse CompleteSignatureImpl_Retry(CompleteSignatureRequest request)
        {
            return request.CreateAcceptResponse<CompleteSignatureResponse>();
        }

        protected override EndTransResponse EndTransImpl(EndTransRequest request)
        {
            return request.CreateAcceptResponse<EndTransResponse>();
        }

        protected override UpdateDisplayResponse UpdateDisplayImpl(UpdateDisplayRequest request)
        {
            return request.CreateAcceptResponse<UpdateDisplayResponse>();
        }

        protected override UpdateDisplayResponse UpdateDisplayDuringFlowImpl(UpdateDisplayRequest request)
        {
            return request.CreateAcceptResponse<UpdateDisplayResponse>();
        }

        /// <summary>
        /// Always reports that cancellation succeeded.
        /// </summary>
        protected override Boolean TryCancelSyncOperation()
        {
            return true;
        }

        /// <summary>
        /// Device and display hooks are no-ops here.
        /// </summary>
        public override void DeviceDisconnected()
        { 
        }

        public override void StartHybridPosRequest()
        {
        }
        public override void EndCurrentDisplayOperation()
        { 
        }

        public void PostEventFromUI(TransactionEvent evt)
        {
            // Throws NullReferenceException if called before the engine has been created.
            _mockEngine.PostEvent(evt);
        }

        public MockPaymentFlowEngine Engine { get { return _mockEngine; } }

        protected override AlsaNiaFlowEngine CreatePaymentFlowEngine()
        {
            // Assigns and returns the engine in one step, so the manager keeps the same instance
            // the base class uses.
            return _mockEngine = new MockPaymentFlowEngine(this);
        }

        public class MockPaymentFlowEngine : AlsaNiaFlowEngine
        {
            private MockTransactionFlowManager _owner;

            /// <summary>
            /// True from a referral or signature event until CompleteReferral or CompleteSignature
            /// runs.
            /// </summary>
            public bool IsBlockedByCallback
            {
                get
                {
                    return ActiveCallback != PaymentFlowEngineCallback.None;
                }
            }

            public PaymentFlowEngineCallback ActiveCallback { get; private set; }

            /// <summary>
            /// Stays "NotStarted" until the first entry method. Each entry method then overwrites
            /// it with its own name.
            /// </summary>
            public string CurrentStateName { get; set; } = "NotStarted";

            /// <summary>
            /// Single queue shared by PostEvent, which adds events, and by CheckRetransmitEvent and
            /// WaitForEvent, which read them.
            /// </summary>
            FlowEventManager<TransactionEvent> _eventMgr = new FlowEventManager<TransactionEvent>(0);

            public MockPaymentFlowEngine(MockTransactionFlowManager owner)
            {
                this._owner = owner;
            }

            public void PostEvent(TransactionEvent evt)
            {
                // Only referral and signature events set the callback. Every other type leaves it
                // unchanged, and every event is still queued.
                switch (evt.EventType)
                {
                    case TransactionEventType.PaymentReferral:
                        ActiveCallback = PaymentFlowEngineCallback.PaymentReferral;
                        break;
                    case TransactionEventType.PaymentSignature:
                        ActiveCallback = PaymentFlowEngineCallback.PaymentSignature;
                        break;
                }
                _eventMgr.PostCallbackEvent(evt);
            }

            public BeginPaymentResponse BeginPayment(BeginPaymentRequest request)
            {
                CurrentStateName = nameof(BeginPayment);
                _eventMgr.EventsEnabled();

                return request.CreateAcceptResponse<BeginPaymentResponse>();
            }

            public BeginReadResponse BeginRead(BeginReadRequest request)
            {
                CurrentStateName = nameof(BeginRead);
                _eventMgr.EventsEnabled();

                return request.CreateAcceptResponse<BeginReadResponse>();
            }

            public CompleteReferralResponse CompleteReferral(CompleteReferralRequest response)
            {
                // Clears the blocked state before event delivery is re-enabled.
                ActiveCallback = PaymentFlowEngineCallback.None;
                CurrentStateName = nameof(CompleteReferral);
                _eventMgr.EventsEnabled();

                return response.CreateAcceptResponse<CompleteReferralResponse>();
            }

            public CompleteSignatureResponse CompleteSignature(CompleteSignatureRequest request)
            {
                ActiveCallback = PaymentFlowEngineCallback.None;
                CurrentStateName = nameof(CompleteSignature);
                _eventMgr.EventsEnabled();

                return request.CreateAcceptResponse<CompleteSignatureResponse>();
            }

            /// <summary>
            /// Dispose and Abort do nothing, and EndAsync returns an already completed task.
            /// </summary>
            public void Dispose()
            {
            }

            public void Abort()
            {
            }

            public Task EndAsync()
            {
                return Task.FromResult(true);
            }

            public bool CheckRetransmitEvent(Int32 waitSeqNum, out TransactionEvent lastEvent, out Int32 lastEventSeqNum)
            {
                // Passes the sequence number straight to the event manager and returns whatever it
                // reports.
                return _eventMgr.PrepareForWait(waitSeqNum, out lastEvent, out lastEventSeqNum);
            }

            public bool WaitForEvent(Int32 timeout, CancellationToken cancelToken, out TransactionEvent nextEvent, out Int32 nextEventSeqnum)
            {
                // The wait runs outside the lock, so a long or timed-out wait does not hold
                // StateChangeSyncRoot.
                var dequeued = _eventMgr.Wait(timeout, cancelToken, out nextEvent, out nextEventSeqnum);
                lock (_owner.StateChangeSyncRoot)
                {
                    if (dequeued)
                    {
                        if (nextEvent != null)
                        {
                            // The state changes only when an event was dequeued, is non-null and
                            // carries a target. In all other cases the current state is left
                            // alone.
                            if (nextEvent.CollectedStateChangeTarget != null)
                            {
                                _owner.GotoState(nextEvent.CollectedStateChangeTarget.Value);
                            }
                        }
                    }
                }
                // Reports whether an event was dequeued, whether or not the state changed.
                return dequeued;
            }
        }
    }
}
