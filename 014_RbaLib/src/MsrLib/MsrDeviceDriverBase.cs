/*
 * Implements the shared core of a card-reader driver. It keeps at most one current top-level
 * operation (card read, display, key exchange, payment or user input), and a nestable operation
 * may carry one child. Open* methods check busy state, then register the operation under the same
 * lock that device removal uses. Begins, aborts, application commands and event responses are
 * queued through PostToDispatchThread, and a queued item is dropped if its operation has since
 * aborted or entered teardown. Each abort starts a ten-second watchdog that can fall back to
 * OnAbortFailsafe. A payment runs key exchange, payment start, authorization, optional referral
 * and completion, and fills in verification flags from EMV tags as it goes.
 */
using MsrLib.Logging;
using MsrLib.Util;
using System;
using System.Diagnostics;
using System.Threading;

namespace MsrLib
{
    // This is the base class for all our native device drivers.
    internal abstract partial class MsrDeviceDriverBase : IMsrDeviceDriver
    {
        /// <summary>
        /// Kernel handed in through the create parameters. In this class it is read only by
        /// ShouldSuppressAutoP2PE to look up a setting.
        /// </summary>
        protected readonly MsrLibKernelImpl _kernel;
        /// <summary>
        /// Set once by OnDeviceRemoved under _detachLock and not cleared anywhere in this class.
        /// SetCurrentOperation and SetDeviceRemovedHandler read it under the same lock, so an
        /// operation opened after removal is told at once that the device is gone.
        /// </summary>
        private bool _removed;
        /// <summary>
        /// True from BeginTransaction until EndTransactionCore runs. OnOperationEnding reads it, so
        /// OnEndTransaction fires when an operation ends only if no transaction is open at that
        /// moment.
        /// </summary>
        private bool _inTransaction;
        /// <summary>
        /// Wraps the creator's logger. LogTarget reads and replaces its _logTarget, and every
        /// logging helper here checks that target for null before writing.
        /// </summary>
        private readonly LogShim _logger;
        /// <summary>
        /// Backing field exposed twice: publicly as the settable HostSupport, and to subclasses as
        /// the read-only _hostSupport. Ioctl forwards host-support codes to it, and the obsolete
        /// v1.0 helpers do nothing while it is null.
        /// </summary>
        private HostSupportInternal __hostSupport;
        private LocalStorageHelper _lsh;

        /// <summary>
        /// Filled only through DeviceIoctl with the merchant-id and terminal-id codes. Both stay
        /// null until those codes arrive.
        /// </summary>
        private string _merchantId;
        private string _terminalId;

        /// <summary>
        /// Multicast delegate. SetDeviceRemovedHandler adds to it under _detachLock while the
        /// device is present, and OnDeviceRemoved invokes it on the first removal only.
        /// </summary>
        private EventHandler _deviceRemovedHandler;

        public abstract string DevicePath { get; }

        public abstract void PreInitialize();
        public abstract void GetIdentity(MsrDeviceProperties identity);
        public abstract void Initialize(bool laneOpen);

        /// <summary>
        /// Read by the payment operation when it starts and when a CardRead event is posted, to
        /// decide whether key exchange runs before BeginPayment or after the card is read.
        /// </summary>
        public abstract bool KeysNeeded { get; }
        /// <summary>
        /// The key exchange operation maps a false return to MsrOperationResult.MacMismatch. The
        /// payment operation ignores the return value.
        /// </summary>
        protected abstract bool LoadKeys(HostResponseData result);
        /// <summary>
        /// The standalone key exchange operation passes true. The payment operation passes false,
        /// and treats a false return as "no exchange started" and runs its continuation at once.
        /// </summary>
        protected abstract bool BeginKeyExchange(bool force);
        /// <summary>
        /// The returned state is stored on the payment operation. Authorization, referral and
        /// completion handling then read it and update it.
        /// </summary>
        protected abstract PaymentState BeginPayment(PaymentOptions trans);
        protected abstract void CancelPayment();
        protected abstract void RequestRead(CardReadOptions options);
        protected abstract void CancelRequestRead();

        /// <summary>
        /// Receives the host's answer after the payment operation has recorded the authorization
        /// statuses on its PaymentState. It is invoked as a queued event response on the dispatch
        /// thread.
        /// </summary>
        protected abstract HostResponseStatus ProcessHostResponse(PaymentAuthorizeResponseData responseData);

        /// <summary>
        /// The final answer to a referral; by default it is processed like the host's answer.
        /// </summary>
        protected virtual void ProcessReferralResult(PaymentAuthorizeResponseData responseData)
        {
            // The returned HostResponseStatus is discarded here.
            ProcessHostResponse(responseData);
        }
        /// <summary>
        /// The single path by which the base class and its operations reach the dispatch thread:
        /// begins, aborts, application responses, device removal and deferred transaction ends all
        /// arrive here, tagged with a DispatchType.
        /// </summary>
        protected abstract void PostToDispatchThread(DispatchType dt, Action a);

        // Standing display strings; a device that has none ignores them.
        public virtual void DisplayString(DisplayStringType type, string txt) { }
        public virtual void ClearDisplayString(DisplayStringType type) { }
        public virtual void ClearAllDisplayStrings() { }

        /// <summary>
        /// Checked by OpenCardReadOperation and OpenPaymentOperation before the operation object is
        /// created, so an unsupported mode throws without touching the current-operation slot.
        /// </summary>
        protected abstract bool IsForcedEntryModeSupported(string entryMode);

        /// <summary>
        /// Factory hook, so a subclass can supply its own card read operation type while
        /// OpenCardReadOperation keeps the busy checks and registration.
        /// </summary>
        protected virtual MsrDeviceCardReadOperation CreateCardReadOperation(CardReadOptions options)
        {
            return new MsrDeviceCardReadOperation(options, this);
        }

        /// <summary>
        /// Runs in this order: fast busy check, entry-mode check, creation, then registration. Only
        /// the last step holds _detachLock, and it repeats the busy decision authoritatively.
        /// </summary>
        public virtual IMsrCardReadOperation OpenCardReadOperation(CardReadOptions options)
        {
            // Throws only when an operation exists and cannot accept a nested one. A race with
            // another opener is settled later by SetCurrentOperation.
            ThrowIfBusy();

            if (!IsForcedEntryModeSupported(options.ForcedEntryMode))
            {
                // The object cast makes this call use the params-array overload rather than the
                // plain-message one.
                LogMessage(MsrLogLevel.Error, "Error: Entry mode {0} is not supported by the device", (object)options.ForcedEntryMode);
                throw new MsrFailureException(
                    string.Format("Entry mode {0} is not supported by the device", options.ForcedEntryMode),
                    MsrOperationResult.UnsupportedEntryMode);
            }

            MsrDeviceCardReadOperation op = CreateCardReadOperation(options);
            // May throw MsrDeviceBusyException. If the device was already removed, the operation
            // is told so and is still returned, so the caller sees the removal through the
            // operation's own events.
            SetCurrentOperation(op);
            return op;
        }

        /// <summary>
        /// The base throws NotSupportedException. OpenDisplayOperation therefore fails after its
        /// busy check unless a subclass overrides this factory.
        /// </summary>
        protected virtual MsrDeviceDisplayOperation CreateDisplayOperation(DisplayOptions options)
        {
            throw new NotSupportedException();
        }

        public virtual IMsrDisplayOperation OpenDisplayOperation(DisplayOptions options)
        {
            ThrowIfBusy();

            MsrDeviceDisplayOperation op = CreateDisplayOperation(options);
            SetCurrentOperation(op);
            return op;
        }

        /// <summary>
        /// Tracks the BeginTransaction/EndTransaction pair. It is not tied to whether an operation
        /// is running.
        /// </summary>
        protected bool InTransaction
        {
            get { return _inTransaction; }
        }

        protected HostSupportInternal _hostSupport
        {
            get { return __hostSupport; }
        }

        protected LocalStorageHelper lsh
        {
            get { return _lsh; }
        }

        protected LogShim logShim
        {
            get { return _logger; }
        }

        /// <summary>
        /// Becomes true on the first OnDeviceRemoved call and stays true.
        /// </summary>
        protected bool WasDeviceRemoved
        {
            get { return _removed; }
        }

        protected string MerchantId
        {
            get { return _merchantId; }
            set { _merchantId = value; }
        }

        protected string TerminalId
        {
            get { return _terminalId; }
            set { _terminalId = value; }
        }

        /// <summary>
        /// Defaults to TerminalId, which is null until the terminal-id ioctl has been handled.
        /// </summary>
        public virtual string GetMacTerminalId()
        {
            return TerminalId;
        }

        /// <summary>
        /// Base for display operations. Commands from the application go through
        /// DeliverApplicationCommand, so they run on the dispatch thread and are skipped once the
        /// operation is aborted or in teardown.
        /// </summary>
        public abstract class MsrDeviceDisplayOperation : MsrDeviceOperationBase,
            IMsrDisplayOperation
        {
            protected readonly DisplayOptions _options;

            protected MsrDeviceDisplayOperation(MsrDeviceDriverBase owner, DisplayOptions options)
                : base(owner)
            {
                _options = options;
            }

            public override MsrOperationType OperationType
            {
                get { return MsrOperationType.Display; }
            }

            public void End()
            {
                // Queued as an application command rather than an event response, so nesting and
                // the waiting-for-application marker are left unchanged.
                DeliverApplicationCommand(new Action(EndCore), "End() command");
            }

            protected virtual void EndCore()
            {
                // By default ending a display is an abort. Subclasses that can finish cleanly
                // override this.
                Abort("End() called");
            }

            public void UpdateDisplay(UpdateDisplayOptions update)
            {
                // The update object is captured by the closure and handed to UpdateDisplayCore
                // only when the queued item runs.
                DeliverApplicationCommand(delegate { UpdateDisplayCore(update); }, "UpdateDisplay() command");
            }

            protected abstract void UpdateDisplayCore(UpdateDisplayOptions update);
        }

        /// <summary>
        /// Card read operation. Beginning asks the device to read, and results arrive as device
        /// events that OnOperationEvent forwards here.
        /// </summary>
        protected class MsrDeviceCardReadOperation : MsrDeviceOperationBase,
            IMsrCardReadOperation
        {
            private readonly CardReadOptions options;

            public MsrDeviceCardReadOperation(CardReadOptions options, MsrDeviceDriverBase device)
                : base(device)
            {
                // Null options are replaced by one shared empty CardReadOptions instance, so
                // RequestRead never receives null from this path.
                this.options = options ?? NullCardReadOptions;
            }

            public sealed override MsrOperationType OperationType
            {
                get { return MsrOperationType.CardRead; }
            }

            protected override bool BeginOperationCore()
            {
                // Returning true only means the read was requested. Failures come back later as
                // events.
                kl.RequestRead(options);
                return true;
            }

            protected override void AbortOperationCore(string message)
            {
                // The failure is posted before the device is told to cancel, so the application
                // learns of the abort even if cancelling the read takes time.
                FailOperation(MsrOperationResult.Aborted, false, message);
                // Goes through InvokeCancelRequestRead, which cancels only while this operation is
                // still the driver's current one and otherwise logs a critical message.
                kl.InvokeCancelRequestRead(this);
            }
        }



        /// <summary>
        /// Key exchange operation. The device starts a forced exchange, the application supplies
        /// the host's answer through KeyExchange event callbacks, and LoadKeysCore turns that
        /// answer into success or a specific failure.
        /// </summary>
        protected class MsrDeviceKeyExchangeOperation : MsrDeviceOperationBase,
            IMsrKeyExchangeOperation
        {
            public MsrDeviceKeyExchangeOperation(MsrDeviceDriverBase device)
                : base(device)
            {

            }

            public override MsrOperationType OperationType
            {
                get { return MsrOperationType.KeyExchange; }
            }

            protected override bool BeginOperationCore()
            {
                // A false return makes BeginOperation report failure. When begun through the
                // queue, that becomes a DriverError failure in InvokeBeginOperation.
                bool success = kl.BeginKeyExchange(true);
                if (!success)
                {
                    LogMessage(MsrLogLevel.Warning, "BeginKeyExchange() returned false");
                }
                return success;
            }

            private void LoadKeys(HostResponseData hrd)
            {
                // Queued as an event response, so nesting is disabled and the waiting marker is
                // cleared before LoadKeysCore runs on the dispatch thread.
                DeliverApplicationEventResponse(delegate { LoadKeysCore(hrd); });
            }

            /// <summary>
            /// Maps the host answer to a result. Null or offline gives HostOffline, a status other
            /// than OnlineApproval gives HostDecline, and LoadKeys returning false gives
            /// MacMismatch. If LoadKeys throws, the result is DeviceError with the exception
            /// message for MsrFailureException, and DriverError with "Type: message" for any other
            /// exception. Only a true LoadKeys result counts as success.
            /// </summary>
            private void LoadKeysCore(HostResponseData hrd)
            {
                MsrOperationResult prElement;
                string reasonMessage = null;
                bool success;
                try
                {
                    // A null answer and an explicit offline answer are treated the same way.
                    if (hrd == null || hrd.IsOffline)
                    {
                        prElement = MsrOperationResult.HostOffline;
                        success = false;
                    }
                    else if (hrd.AuthorizationResult != AuthorizationStatus.OnlineApproval)
                    {
                        // the lane explicitly requested keys for this transaction
                        // and the host says no, fail back to the client
                        prElement = MsrOperationResult.HostDecline;
                        success = false;
                    }
                    else
                    {
                        success = kl.LoadKeys(hrd);
                        if (!success)
                        {
                            prElement = MsrOperationResult.MacMismatch;
                        }
                        else
                        {
                            prElement = MsrOperationResult.Success;
                        }
                    }

                }
                catch (Exception ex)
                {
                    LogMessage(MsrLogLevel.Error, "LoadKeys(): {0}", ex);
                    success = false;
                    if (ex is MsrFailureException)
                    {
                        prElement = MsrOperationResult.DeviceError;
                        reasonMessage = ex.Message;
                    }
                    else
                    {
                        prElement = MsrOperationResult.DriverError;
                        reasonMessage = string.Format("{0}: {1}", ex.GetType(), ex.Message);
                    }
                }
                if (success)
                {
                    // Success is reported as a completing KeyExchangeSuccess event. Because
                    // OperationComplete is set, the base PostAsyncEvent moves the operation into
                    // teardown and raises the ending notification.
                    MsrOperationEventFields obj = new MsrOperationEventFields();
                    obj.Result = MsrOperationResult.Success;
                    obj.EventType = MsrEventType.KeyExchangeSuccess;
                    obj.OperationComplete = true;
                    obj.NotificationType = MsrEventNotificationType.Informational;
                    PostAsyncEvent(obj);
                }
                else
                {
                    // Every non-success path, including exceptions, ends here. reasonMessage stays
                    // null for offline, decline and MAC mismatch.
                    FailOperation(prElement, true, reasonMessage);
                }
            }

            protected override void AbortOperationCore(string message)
            {
                // No device call is needed to cancel here. The operation just fails with Aborted.
                FailOperation(MsrOperationResult.Aborted, true, message);
            }

            /// <summary>
            /// Attaches KeyExchangeEventCallbacks to a KeyExchange event that has none, so the
            /// application's answer is routed to LoadKeys. Events that already carry callbacks pass
            /// through unchanged.
            /// </summary>
            public override void PostAsyncEvent(MsrOperationEventFields f)
            {
                if (f.EventType == MsrEventType.KeyExchange && f.EventCallbacks == null)
                {
                    f.EventCallbacks = new KeyExchangeEventCallbacks(this, _logShim, new LoadKeysCallback(LoadKeys));
                }

                base.PostAsyncEvent(f);
            }
        }

        /// <summary>
        /// Pairs the operation with the host response it answered, so ProcessHostResponse and
        /// ProcessReferralResult can reach the payment state and options.
        /// </summary>
        public class PaymentAuthorizeResponseData
        {
            public readonly MsrDevicePaymentOperation Operation;
            public readonly HostResponseData HostResponseData;

            public PaymentAuthorizeResponseData(MsrDevicePaymentOperation operation,
                HostResponseData hostResponseData)
            {
                Operation = operation;
                HostResponseData = hostResponseData;
            }
        }

        /// <summary>
        /// Payment operation. It may run key exchange first or hook it onto the card read, then
        /// calls BeginPayment. It turns the application's Authorize answer into host-response
        /// processing and may raise one referral per authorization. It also fills signature, PIN
        /// and consumer-device verification flags into completion and failure events.
        /// </summary>
        public class MsrDevicePaymentOperation : MsrDeviceOperationBase,
            IMsrPaymentOperation
        {
            /// <summary>
            /// Callbacks attached to a Referral event. They keep the host response that caused the
            /// referral, so that response can be used when the application's answer is null or not
            /// approved.
            /// </summary>
            private class ReferralEventCallbacks : MsrEventResultCallbacks<HostResponseData>,
                IReferralEventCallbacks
            {
                private readonly MsrDevicePaymentOperation _owner;
                private HostResponseData _original_hrd;

                public ReferralEventCallbacks(MsrDevicePaymentOperation owner, HostResponseData originalHrd)
                    : base(owner, owner._logShim)
                {
                    _owner = owner;
                    _original_hrd = originalHrd;
                }

                private void ValidateResult(HostResponseData hrd)
                {
                    // Null passes validation. OnEventComplete then falls back to the original host
                    // response.
                    if (hrd == null)
                    {
                        // null is okay. it means expire the result and pass the result from the host
                        return;
                    }

                    // the only responses referral responses can have is approved or not approved...
                    AuthorizationStatus result = hrd.AuthorizationResult;
                    // OfflineApproval and OfflineChipApproval are accepted through
                    // IsOfflineApproval, and Offline stands for an offline decline. Any other
                    // status, such as OnlineReferral, throws.
                    if (result != AuthorizationStatus.OnlineApproval &&
                        !result.IsOfflineApproval() &&
                        result != AuthorizationStatus.Offline)
                    {
                        throw new InvalidOperationException("Referral responses may only be OnlineApproval, OfflineApproval, OfflineChipApproval or OfflineDecline");
                    }
                }

                private void ValidateAndSetResult(HostResponseData hrd, string caller)
                {
                    // Validation runs before SetResult, so an invalid status throws to the
                    // application's call and no result is recorded.
                    ValidateResult(hrd);
                    SetResult(hrd, caller);
                }

                public void SetReferralResult(HostResponseData hrd)
                {
                    ValidateAndSetResult(hrd, "SetReferralResult");
                }

                /// <summary>
                /// Runs when the referral event completes. Work is done only on successful
                /// completion. An approved application result replaces the host response. A null or
                /// unapproved result falls back to the response that raised the referral: for
                /// example, Offline from the host followed by an Offline answer from the
                /// application is processed as the host's Offline.
                /// </summary>
                protected override void OnEventComplete()
                {
                    if (IsCompletedSuccessfully)
                    {
                        HostResponseData hrd = (_result != null && _result.IsApproved) ? _result : _original_hrd;
                        // set auth result so when Operation.CompletedSuccessfully is called,
                        // it sends back the correct AuthResult
                        _owner._paymentState.AuthorizationStatus = hrd.AuthorizationResult;
                        // The final answer goes through ProcessReferralResult. By default that
                        // calls ProcessHostResponse, but it runs on the dispatch thread as an
                        // event response.
                        _owner.DeliverApplicationEventResponse(delegate
                        {
                            _owner.kl.ProcessReferralResult(new PaymentAuthorizeResponseData(_owner, hrd));
                        });
                    }
                }

                /// <summary>
                /// Explicit interface implementation, so code that treats these callbacks as
                /// authorize callbacks is held to the same referral validation.
                /// </summary>
                void IAuthorizeEventCallbacks.ProcessAuthResponse(HostResponseData hrd)
                {
                    ValidateAndSetResult(hrd, "ProcessAuthResponse");
                }
            }



            /// <summary>
            /// Continuation stored while a non-forced key exchange is in flight and run from
            /// LoadKeysCore once keys arrive.
            /// </summary>
            private delegate void PostLoadKeyCallback();
            /// <summary>
            /// Options supplied at open. ProcessAuthResponse_FrontEnd may overwrite
            /// EnableReferralEvent from the host response before referral is decided.
            /// </summary>
            protected readonly PaymentOptions mpp;
            /// <summary>
            /// Null until BeginPaymentAfterKeyExchange stores what the driver's BeginPayment
            /// returns. Several methods check PaymentState for null because events can arrive
            /// before that.
            /// </summary>
            public PaymentState _paymentState;
            /// <summary>
            /// The most recent Authorize event. The referral event takes its amount from it, and
            /// IsExpiredCard reads its masked track 2 from it.
            /// </summary>
            private MsrOperationEventFields _authorizeData;
            /// <summary>
            /// Cleared by each Authorize event and set by each Referral event, so at most one
            /// referral is offered per authorization.
            /// </summary>
            private bool _raisedReferralEvent;
            /// <summary>
            /// Set on the first key exchange attempt and never cleared. It limits the operation to
            /// one key request and also stops later CardRead events from being hooked.
            /// </summary>
            private bool _requestedKeys;
            /// <summary>
            /// Tells AbortOperationCore whether the device has a payment to cancel.
            /// </summary>
            private bool _calledBeginPayment;
            private PostLoadKeyCallback _postLoadKeyCallback;

            public sealed override MsrOperationType OperationType
            {
                get { return MsrOperationType.Payment; }
            }

            public MsrDevicePaymentOperation(PaymentOptions mpp, MsrDeviceDriverBase device)
                : base(device)
            {
                this.mpp = mpp;
            }

            /// <summary>
            /// On the first call this stores cb and asks the device for a non-forced key exchange.
            /// If one starts, cb waits for LoadKeysCore. If the device declines, or keys were
            /// already requested, cb runs immediately on the current thread.
            /// </summary>
            private void RaiseKeyExchangeEvent(PostLoadKeyCallback cb)
            {
                if (!_requestedKeys)
                {
                    _requestedKeys = true;
                    _postLoadKeyCallback = cb;
                    if (kl.BeginKeyExchange(false))
                    {
                        return;
                    }
                    _postLoadKeyCallback = null;
                }

                cb.Invoke();
            }


            protected override bool BeginOperationCore()
            {
                // Key exchange comes first when keys are needed and deferral is off or card read
                // events are disabled. For example, KeysNeeded with DeferKeyExchange and
                // EnableCardReadEvent both true starts the payment now, and the exchange is hooked
                // onto the CardRead event instead.
                if (kl.KeysNeeded && (!mpp.DeferKeyExchange || !mpp.EnableCardReadEvent))
                {
                    RaiseKeyExchangeEvent(BeginPaymentAfterKeyExchange);
                }
                else
                {
                    BeginPaymentAfterKeyExchange();
                }
                // Always reports success. Problems with key exchange or the payment start surface
                // later as events.
                return true;
            }

            public PaymentState PaymentState
            {
                get { return _paymentState; }
            }


            private void LoadKeys(HostResponseData hrd)
            {
                // Queued as an event response, so the continuation below runs on the dispatch
                // thread with nesting disabled.
                DeliverApplicationEventResponse(delegate { LoadKeysCore(hrd); });
            }

            /// <summary>
            /// Keys are loaded only from an OnlineApproval answer, and load errors are logged and
            /// swallowed. The stored continuation then runs in every case, so the payment goes on
            /// with or without new keys.
            /// </summary>
            protected virtual void LoadKeysCore(HostResponseData hrd)
            {
                if (hrd != null && hrd.AuthorizationResult == AuthorizationStatus.OnlineApproval)
                {
                    try
                    {
                        kl.LoadKeys(hrd);
                    }
                    catch (Exception ex)
                    {
                        LogMessage(MsrLogLevel.Error, "Ignoring exception during LoadKeys(): {0}", ex);
                    }
                }

                PostLoadKeyCallback cb = _postLoadKeyCallback;
                // Cleared before invoking, so the field no longer holds the continuation once it
                // has run.
                _postLoadKeyCallback = null;
                cb.Invoke();
            }

            private void BeginPaymentAfterKeyExchange()
            {
                // Set before BeginPayment is called, so an abort that arrives afterwards cancels
                // the payment on the device rather than only failing the operation.
                _calledBeginPayment = true;
                _paymentState = kl.BeginPayment(mpp);
            }

            /// <summary>
            /// Entry point for the application's Authorize answer, running on the caller's thread.
            /// Null is replaced by the shared offline response, and a non-null response can
            /// override whether referral events are enabled. The real processing is queued to the
            /// dispatch thread.
            /// </summary>
            private void ProcessAuthResponse_FrontEnd(HostResponseData hrd)
            {
                if (hrd == null)
                {
                    hrd = OfflineResponse;
                }
                else if (hrd.EnableReferralEvent != null)
                {
                    mpp.EnableReferralEvent = hrd.EnableReferralEvent.Value;
                }

                DeliverApplicationEventResponse(delegate { ProcessAuthResponse(hrd); });
            }
            
            /// <summary>
            /// Records the host's statuses on the payment state, then queues ProcessHostResponse as
            /// a second dispatch item. The driver therefore sees the updated state when it handles
            /// the response.
            /// </summary>
            protected virtual void ProcessAuthResponse(HostResponseData hrd)
            {

                AuthorizationStatus hostAuthResult = hrd.AuthorizationResult;
                HostAuthorizationStatus hostAuthStatus = hrd.GetHostAuthorizationStatus();

                // auto-arm the reversal engine
                if (hostAuthStatus == HostAuthorizationStatus.OnlineApproval)
                {
                    // Only an online approval arms the reversal. Declines and offline answers
                    // leave it alone.
                    SetReversalNeeded("error");
                }

                _paymentState.HostAuthorizationStatus = hostAuthStatus;
                _paymentState.AuthorizationStatus = hostAuthResult;

                DeliverApplicationEventResponse(delegate
                {
                    kl.ProcessHostResponse(new PaymentAuthorizeResponseData(this, hrd));
                });
            }

            /// <summary>
            /// Before BeginPayment, the operation fails with the second argument true and nothing
            /// is sent to the device. After it, the failure is posted with false and the device
            /// payment is cancelled directly.
            /// </summary>
            protected override void AbortOperationCore(string message)
            {
                FailOperation(MsrOperationResult.Aborted, !_calledBeginPayment, message);
                if (_calledBeginPayment)
                {
                    kl.CancelPayment();
                }
            }

            /// <summary>
            /// Once a referral has been raised for the current authorization, this returns false
            /// for any further host response until the next Authorize event clears the flag.
            /// </summary>
            public bool ShouldActivateReferralProcessing(HostResponseData hrd)
            {
                if (_raisedReferralEvent)
                {
                    return false;
                }
                return ShouldActivateReferralProcessing(mpp, hrd, _paymentState, IsExpiredCard());
            }

            /// <summary>
            /// Decides whether a referral is offered. It needs referrals enabled and a mode other
            /// than Return. OnlineReferral from the host always qualifies. Offline qualifies only
            /// for an unexpired card that is not debit, EBT or gift and whose PIN was not captured
            /// online. For example, an Offline credit card without online PIN returns true, and the
            /// same case with type "debit" returns false. Every other status returns false.
            /// </summary>
            private static bool ShouldActivateReferralProcessing(PaymentOptions opt,
                HostResponseData hrd, PaymentState paymentState, bool isExpiredCard)
            {
                if (!opt.EnableReferralEvent)
                {
                    return false; // if disabled, no referrals
                }
                if (opt.PaymentMode == PaymentMode.Return)
                {
                    return false; // never referral for returns
                }
                if (hrd.AuthorizationResult == AuthorizationStatus.OnlineReferral)
                {
                    return true; // always referral when asked by host
                }
                if (hrd.AuthorizationResult == AuthorizationStatus.Offline)
                {
                    // never activate when expired card
                    if (isExpiredCard)
                    {
                        return false;
                    }
                    // Card type comes from the Authorize event and defaults to "credit" when the
                    // event carries none.
                    switch (paymentState.FreewayCardType)
                    {
                        case "debit":
                        case "ebtcash":
                        case "ebtfood":
                        case "gc":
                            // never activate when these cards are offilne
                            return false;
                        default:
                            // OnlinePin is a nullable flag. Null counts as no online PIN here.
                            if (paymentState.OnlinePin == true)
                            {
                                // we can't send the pin block online in referal, so do no referral
                                return false;
                            }
                            return true;
                    }
                }
                return false;
            }


            public void RaiseReferralEvent(HostResponseData hrd)
            {
                // Posted through this operation's PostAsyncEvent, which sets _raisedReferralEvent
                // before the event goes out.
                MsrOperationEventFields f = CreateReferralEvent(hrd);
                PostAsyncEvent(f);
            }

            /// <summary>
            /// Online referrals are those the host asked for. An Offline response becomes an
            /// offline referral. The amount comes from the last Authorize event, so this expects
            /// one to have been posted first.
            /// </summary>
            private MsrOperationEventFields CreateReferralEvent(HostResponseData hrd)
            {
                return new MsrOperationEventFields
                {
                    EventType = MsrEventType.Referral,
                    ReferralType = hrd.AuthorizationResult == AuthorizationStatus.OnlineReferral
                        ? ReferralType.Online
                        : ReferralType.Offline,
                    TransactionAmount = _authorizeData.TransactionAmount,
                    NotificationType = MsrEventNotificationType.Informational,
                    EventCallbacks = new ReferralEventCallbacks(this, hrd)
                };
            }

            #region HookedKeyExchange
            /// <summary>
            /// Replaces the CardRead event's callbacks with a wrapper that keeps the originals in
            /// UserData and forwards aborts to them. When the wrapper completes normally, a key
            /// exchange is requested, and only after it finishes, or is declined, are the original
            /// callbacks given the application's new payment options. If the event ends any other
            /// way, the originals never receive those options.
            /// </summary>
            private void HookCardReadEventForKeyExchange(MsrOperationEventFields f)
            {
                LogMessage(MsrLogLevel.Debug1, "Hooking CardRead event to perform key exchange afterwards");
                CardReadEventCallbacks newEventCallbacks = new CardReadEventCallbacks(f.EventCallbacks?.Operation, _logShim);
                newEventCallbacks.AbortCallback = new OperationAbortCallback(f.EventCallbacks.Abort);
                newEventCallbacks.UserData = f.EventCallbacks;
                newEventCallbacks.EventComplete += new Action<MsrEventInternalCallbacks>(delegate (MsrEventInternalCallbacks _cb) {
                    CardReadEventCallbacks cb = (CardReadEventCallbacks)_cb;
                    if (cb.EventState != MsrEventState.Complete)
                    {
                        LogMessage(MsrLogLevel.Debug1, "Hooked CardRead event did not complete normally");
                        return;
                    }

                    RaiseKeyExchangeEvent(delegate
                    {
                        CompleteCardReadAfterKeyExchange(cb);
                    });
                });
                // The swap happens before the base PostAsyncEvent runs, so the base wraps the new
                // EventComplete for dispatch-thread delivery.
                f.EventCallbacks = newEventCallbacks;
            }

            private void CompleteCardReadAfterKeyExchange(CardReadEventCallbacks cb)
            {
                LogMessage(MsrLogLevel.Debug1, "Completing original CardRead callback");
                CardReadEventCallbacks originalCb = (CardReadEventCallbacks)cb.UserData;
                // Hands the options the application supplied to the wrapper on to the device's
                // original callbacks, which completes the card read as the device expects.
                originalCb.UpdatePaymentOptions(cb.NewPaymentOptions);
            }
            #endregion HookedKeyExchange

            /// <summary>
            /// Runs three steps before the base handling: it attaches or hooks callbacks, updates
            /// the operation's authorization and referral tracking, and fills derived verification
            /// flags. The base then wraps completion callbacks for the dispatch thread and handles
            /// teardown.
            /// </summary>
            public override void PostAsyncEvent(MsrOperationEventFields f)
            {
                // Only the first CardRead while keys are still needed and unrequested is hooked.
                // After a key request, later CardRead events pass through unchanged.
                if (f.EventType == MsrEventType.CardRead && kl.KeysNeeded && !_requestedKeys)
                {
                    HookCardReadEventForKeyExchange(f);
                }
                else if (f.EventType == MsrEventType.Authorize && f.EventCallbacks == null)
                {
                    // The application's Authorize answer is routed through
                    // ProcessAuthResponse_FrontEnd, which handles a null answer and the referral
                    // override.
                    f.EventCallbacks = new AuthorizeEventCallbacks(this, _logShim, new ProcessAuthResponseCallback(ProcessAuthResponse_FrontEnd));
                }
                else if (f.EventType == MsrEventType.KeyExchange && f.EventCallbacks == null)
                {
                    f.EventCallbacks = new KeyExchangeEventCallbacks(this, _logShim, new LoadKeysCallback(LoadKeys));
                }

                if (f.EventType == MsrEventType.Authorize)
                {
                    _raisedReferralEvent = false;
                    // This event becomes the reference for expiry checks and referral amounts
                    // until the next Authorize event.
                    _authorizeData = f;
                    _paymentState.FinalPaymentAmount = f.TransactionAmount;
                    _paymentState.FreewayCardType = f.CardType ?? "credit";
                }
                else if (f.EventType == MsrEventType.Referral)
                {
                    _raisedReferralEvent = true;
                }
                else if (f.EventType == MsrEventType.SignatureData)
                {
                    // Result is forced to Unspecified, so the base handling does not treat
                    // signature data as ending the operation unless OperationComplete is also set.
                    f.Result = MsrOperationResult.Unspecified;
                }

                // Runs after the Authorize branch above, so the card type and amount are already
                // recorded when the online PIN flag is set.
                ApplyPaymentStateLogic(f);

                base.PostAsyncEvent(f);
            }

            public virtual void CancelSignaturePrompt()
            {
            }

            public virtual void EnableUserCancel()
            {
                kl.EnableUserCancel();
            }


            /// <summary>
            /// Fills only fields the device left null, so device-reported values win. Authorize
            /// sets OnlinePin from whether a PIN block is present. PaymentComplete derives the
            /// signature, PIN and consumer-device flags. OperationFailed adds reversal data and the
            /// PIN and consumer-device flags.
            /// </summary>
            protected virtual void ApplyPaymentStateLogic(MsrOperationEventFields f)
            {
                switch (f.EventType)
                {
                    case MsrEventType.Authorize:
                        if (PaymentState != null)
                        {
                            // If we saw a PIN entry, assume an acquirer PIN block is available.
                            PaymentState.OnlinePin = (f.PinBlock != null);
                        }
                        break;

                    case MsrEventType.PaymentComplete:

                        if (f.SignatureRequired == null)
                        {
                            // Computed before PinVerified is filled, so the PinVerified check
                            // inside sees only what the device reported. GetPinVerified may then
                            // overwrite this with false when the PIN was captured online.
                            f.SignatureRequired = GetSignatureRequired(f);
                        }

                        if (f.PinVerified == null)
                        {
                            f.PinVerified = GetPinVerified(f);
                        }

                        if (f.ConsumerDeviceVerified == null)
                        {
                            f.ConsumerDeviceVerified = GetConsumerDeviceVerified(f);
                        }
                        break;

                    case MsrEventType.OperationFailed:
                        if (f.HostControlData == null && PaymentState != null)
                        {
                            // normally, reversal data is in the payment complete
                            // event, but we have to patch it into the failed event sometimes
                            // because it may have changed.
                            f.HostControlData = PaymentState.ReversalHostControlData;
                        }

                        if (f.PinVerified == null)
                        {
                            f.PinVerified = GetPinVerified(f);
                        }

                        if (f.ConsumerDeviceVerified == null)
                        {
                            f.ConsumerDeviceVerified = GetConsumerDeviceVerified(f);
                        }
                        break;
                }
            }

            /// <summary>
            /// Reads the first byte of the 9F34 value and masks off its top two bits to get the
            /// method code. For example, 0x5E &amp; 0x3F is 0x1E, which means signature, so this
            /// returns true. 0x42 masks to 0x02, online PIN, so it returns false. Codes not listed,
            /// values shorter than three bytes and missing chip data fall through to the debit
            /// check.
            /// </summary>
            protected virtual bool? GetSignatureRequired(MsrOperationEventFields f)
            {
                // <9F34> 3 bytes are CVM results - https://www.emvlab.com/emv-tlv/9F34/
                // 1: CVM, 2: Condition, 3: Result
                if (f.ChipData != null && f.PinVerified != true)
                {
                    // The indexer result is checked for null below, so a missing tag is handled
                    // like a short value.
                    var rec = f.ChipData[0x9F34];
                    if (rec != null && rec.Value.Length >= 3)
                    {
                        int cvm = rec.Value[0] & 0x3F;
                        switch (cvm)
                        {
                            case 0x01: // plaintext offline pin
                            case 0x02: // online pin
                            case 0x04: // enciphered offline pin
                            case 0x1F: // no cvm required
                                return false;
                            case 0x03: // plaintext pin and signature
                            case 0x05: // enciphered pin and signature
                            case 0x1E: // signature
                                return true;
                        }
                    }
                }

                // we don't have CVM results,
                // but debit we didn't send CVM results, so we don't need sig (only mlpin).
                if (PaymentState != null && PaymentState.FreewayCardType == "debit")
                {
                    // Debit without usable CVM results is reported as no signature needed. Other
                    // card types yield null, meaning unknown.
                    return false;
                }

                // if here, we don't know
                return null;
            }

            /// <summary>
            /// With a payment state, swipe transactions (no chip data) and online-PIN transactions
            /// answer from OnlinePin, which may itself be null. Otherwise the 9F34 method code
            /// decides: the PIN-based codes 0x01 to 0x05 give true, and signature or no-CVM gives
            /// false. Any other code, or no usable tag, gives null.
            /// </summary>
            protected virtual bool? GetPinVerified(MsrOperationEventFields f)
            {
                if (PaymentState != null)
                {
                    // PIN Verified - IsOnlinePinBlockRequested().
                    //    set after payment is finalized.
                    if (f.ChipData == null || PaymentState.OnlinePin == true)
                    {
                        if (PaymentState.OnlinePin == true)
                        {
                            // pin in swipe mode
                            f.SignatureRequired = false;
                        }
                        return PaymentState.OnlinePin;
                    }
                }

                // use what tags we have
                if (f.ChipData != null)
                {
                    var rec = f.ChipData[0x9F34];
                    if (rec != null && rec.Value.Length >= 3)
                    {
                        // Same masking as in GetSignatureRequired. For example, 0x44 gives 0x04,
                        // enciphered offline PIN, which counts as verified.
                        int cvm = rec.Value[0] & 0x3F;
                        int result = rec.Value[2];
                        switch (cvm)
                        {
                            case 0x01: // plaintext offline pin
                            case 0x02: // online pin
                            case 0x03: // plaintext pin and signature
                            case 0x04: // enciphered offline pin
                            case 0x05: // enciphered pin and signature
                                return true;
                            case 0x1E: // signature
                            case 0x1F: // no cvm required
                                return false;
                        }
                    }
                }

                // if here, we don't know
                return null;
            }
            
            public virtual void UpdateDisplay(UpdateDisplayOptions update)
            {
            }

            public virtual void SkipCardReadEvent(PaymentOptions updatedOptions)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Needs at least two bytes of 9F6C and tests the top bit of the second byte. For
            /// example, a second byte of 0x80 gives true and 0x00 gives false. A missing tag or a
            /// shorter value gives null.
            /// </summary>
            protected virtual bool? GetConsumerDeviceVerified(MsrOperationEventFields f)
            {
                // tag 9F6C tells whether the cardholder was verified on a consumer device
                // such as a phone wallet
                if (f.ChipData != null)
                {
                    var rec = f.ChipData[0x9F6C];
                    if (rec != null && rec.Value.Length > 1)
                    {
                        bool verified = (rec.Value[1] & 0x80) != 0;
                        return verified;
                    }     
                }

                return null;
            }
            
            /// <summary>
            /// Takes the four characters after '=' in the masked track 2 as yyMM and compares them
            /// as a string with the current local yyMM. A smaller value means expired, and the same
            /// month counts as valid. No track, no '=', or fewer than four characters after it
            /// count as not expired.
            /// </summary>
            private bool IsExpiredCard()
            {
                if (_authorizeData.Track2Masked == null)
                {
                    return false;
                }
                int index = _authorizeData.Track2Masked.IndexOf('=');
                // index + 5 > Length means fewer than four characters follow the '=', so Substring
                // below could not take four.
                if (index < 0 || index + 5 > _authorizeData.Track2Masked.Length)
                {
                    return false;
                }
                string currentDate = _authorizeData.Track2Masked.Substring(index + 1, 4);
                string today = System.DateTime.Now.ToString("yyMM");
                return currentDate.CompareTo(today) < 0;
            }
        }

        /// <summary>
        /// Base for user input operations. SetCurrentOperation also records them as the current
        /// user input operation, including when they run nested inside another operation.
        /// </summary>
        protected abstract class MsrDeviceUserInputOperationBase : MsrDeviceOperationBase,
            IMsrUserInputOperation
        {
            protected bool _restoreState;

            protected MsrDeviceUserInputOperationBase(MsrDeviceDriverBase owner,
                UserInputOptions options)
                : base(owner)
            {
                // Copied from the options at construction. It can be changed later through
                // RestoreState.
                _restoreState = options.RestoreState;
            }

            public bool RestoreState
            {
                get { return _restoreState; }
                set
                {
                    _restoreState = value;
                }
            }

            public override MsrOperationType OperationType
            {
                get { return MsrOperationType.UserInput; }
            }


            public virtual void UpdateDisplay(UpdateDisplayOptions update)
            {
            }
        }

        /// <summary>
        /// Tag attached to each item handed to PostToDispatchThread, describing why it was queued.
        /// </summary>
        public enum DispatchType
        {
            Abort,
            ApplicationResponse,
            LaneStateChange,
            BeginTransaction,
            EndTransaction,
            BeginOperation,
            DeviceRemoved
        }



        /// <summary>
        /// Registered in the global atom table once, when the type is first used.
        /// ShouldSuppressAutoP2PE reads the kernel setting under this atom.
        /// </summary>
        protected static readonly Atom setting_SuppressAutoP2PE = MsrLibAtomTable.GlobalAtomTable.AddAtom("suppressAutoP2PE");

        protected virtual MsrDevicePaymentOperation CreatePaymentOperation(PaymentOptions mpp)
        {
            return new MsrDevicePaymentOperation(mpp, this);
        }

        /// <summary>
        /// Checks run in order: busy state, forced entry mode, validation mode, then creation and
        /// registration. Any check that fails throws before an operation object exists.
        /// </summary>
        public virtual IMsrPaymentOperation OpenPaymentOperation(PaymentOptions mpp)
        {
            ThrowIfBusy();

            if (!IsForcedEntryModeSupported(mpp.ForcedEntryMode))
            {
                LogMessage(MsrLogLevel.Error, "Error: Entry mode {0} is not supported by the device", mpp.ForcedEntryMode);
                throw new MsrFailureException(string.Format("Entry mode {0} is not supported by the device", (object)mpp.ForcedEntryMode), MsrOperationResult.UnsupportedEntryMode);
            }


            // The base accepts only ValidationMode.None, so any other mode throws NotSupported
            // unless IsValidationModeSupported is overridden.
            if (mpp != null && !IsValidationModeSupported(mpp.ValidationMode))
            {
                string msg = string.Format("Requested Validation mode not supported on this device, mode: {0}", mpp.ValidationMode.ToString());
                LogMessage(MsrLogLevel.Warning, msg);
                throw new MsrFailureException(msg, MsrOperationResult.NotSupported);
            }

            MsrDevicePaymentOperation op = CreatePaymentOperation(mpp);
            SetCurrentOperation(op);
            return op;
        }


        protected static readonly CardReadOptions NullCardReadOptions = new CardReadOptions();

        /// <summary>
        /// One shared offline response, substituted whenever the application answers an Authorize
        /// event with null. Every payment operation uses this same instance.
        /// </summary>
        private static readonly HostResponseData OfflineResponse = new HostResponseData
        {
            AuthorizationResult = AuthorizationStatus.Offline,
        };

        protected readonly object _transLock = new object();

        /// <summary>
        /// Only the kernel and logger come from the create parameters. Host support, local storage
        /// and the owning device instance are assigned later through properties and
        /// DeviceAttaching.
        /// </summary>
        public MsrDeviceDriverBase(MsrDeviceCreateParams cp)
        {
            _kernel = cp.Kernel;
            _logger = new LogShim(cp.Logger);
        }

        public void BeginTransaction()
        {
            // The flag is set before the hook runs, so OnBeginTransaction already sees
            // InTransaction as true.
            _inTransaction = true;
            OnBeginTransaction();
        }

        protected virtual void OnBeginTransaction()
        {
        }

        protected virtual void OnEndTransaction()
        {
        }

        /// <summary>
        /// Aborts only the current operation. AbortCore passes the abort on to a nested operation.
        /// </summary>
        protected virtual void AbortAllOperations(string message)
        {
            var op = CurrentOperation;
            if (op != null)
            {
                op.Abort(message);
            }
        }

        /// <summary>
        /// If the dispatch-thread lock is obtained, the transaction ends inline and the result is
        /// returned. Otherwise the work is queued and false is returned. The base
        /// AcquireDispatchThreadLock returns null, so in the base class this always queues.
        /// </summary>
        public bool EndTransaction()
        {
            using (var dispatchThreadLock = AcquireDispatchThreadLock())
            {
                if (dispatchThreadLock != null)
                {
                    return EndTransactionCore();
                }

                LogMessage(MsrLogLevel.Verbose, "EndTransaction(): Could not acquire dispatch thread lock, executing asynchronously");
                PostToDispatchThread(DispatchType.EndTransaction, () =>
                {
                    EndTransactionCore();
                });
                return false;
            }
        }

        /// <summary>
        /// Returns true when no transaction was open or no operation is running; in the latter case
        /// OnEndTransaction runs here. With an operation running, it aborts and returns false.
        /// Because the flag is already cleared, OnEndTransaction then fires later, when the aborted
        /// operation raises its ending notification.
        /// </summary>
        private bool EndTransactionCore()
        {
            if (!_inTransaction)
            {
                return true;
            }

            _inTransaction = false;

            if (CurrentOperation == null)
            {
                OnEndTransaction();
                return true;
            }

            AbortAllOperations("Transaction ended");
            return false;
        }

        /// <summary>
        /// Used when the device reports idle. The ending hook runs here first, and PostDeviceIdle
        /// then suppresses the operation's own ending notification so OnOperationEnding does not
        /// fire twice.
        /// </summary>
        protected void SetOperationComplete()
        {
            LogMessage(MsrLogLevel.Debug4, "SetOperationComplete()");
            var op = CurrentOperation;
            if (op != null)
            {
                OnOperationEnding();
                op.PostDeviceIdle();
            }
        }

        /// <summary>
        /// Inside an open transaction, an operation ending does not end the transaction's device
        /// state. OnEndTransaction waits for EndTransaction instead.
        /// </summary>
        private void OnOperationEnding()
        {
            if (!_inTransaction)
            {
                OnEndTransaction();
            }
        }

        /// <summary>
        /// Guards _removed, handler subscription and current-operation registration. This keeps an
        /// operation from being registered after removal without being told the device is gone.
        /// </summary>
        protected readonly object _detachLock = new object();

        /// <summary>
        /// Shared by every operation of this driver to guard parent and nested links.
        /// </summary>
        private readonly object _nestLock = new object();
        
        /// <summary>
        /// Subscribes while the device is present and returns true. After removal it returns false
        /// unless the caller asked to be called anyway; in that case the handler is invoked at once
        /// and true is returned.
        /// </summary>
        public bool SetDeviceRemovedHandler(EventHandler eh, bool callIfAlreadyRemoved)
        {
            lock (_detachLock)
            {
                if (_removed)
                {
                    if (!callIfAlreadyRemoved)
                    {
                        // The client will receive a mixed message from this
                        // method.  On the one hand, the return value tells them
                        // the device is in a semi-functional state; not dead or
                        // detached.  On the other, the client didn't ask for
                        // notification via a callback, so the semi-functional
                        // state is obviously no-notifications; which seems to
                        // contradict the returned value.
                        //
                        // The client remains responsible for checking for detach
                        // events while operations are in progress, because that's
                        // what happens when the device is yanked properly.  This
                        // is because it's very hard determine when a given device
                        // is removed if the device remove event actually goees to the
                        // dispatch thread of the process that initiated the operation.
                        return false;
                    }
                    else
                    {
                        // Invoked while _detachLock is held, so the handler runs before any other
                        // subscription or registration can proceed.
                        eh(this, EventArgs.Empty);
                    }
                }
                else
                {
                    _deviceRemovedHandler += eh;
                }
            }

            return true;
        }

        public void Detach()
        {
            // Removal runs before Dispose, so open operations are told the device is gone while
            // the driver is still intact.
            LogMessage(MsrLogLevel.Debug4, "Detach() called for device driver object");

            // Kill any open ops.
            OnDeviceRemoved();

            // Tear down the driver.
            Dispose();
        }

        public virtual void Dispose()
        {
        }

        /// <summary>
        /// Only the first call does any work. The flag is set under the lock, but operations and
        /// subscribers are notified outside it, so handlers that call back into the driver do not
        /// run under _detachLock.
        /// </summary>
        protected virtual void OnDeviceRemoved()
        {
            lock (_detachLock)
            {
                // This function may be re-entered, because the lane may well disconnect again
                // after we notify them the first time.  Actually, there's nothing
                // to worry about here, because they won't be connectable again until we actually
                // return from this function.
                if (_removed)
                {
                    return;
                }
                _removed = true;
            }

            // Interrupt any waiting operations, etc.
            NotifyOperationsOfDeviceRemoval();

            // And notify the lane, Detach() won't work as they're the ones that called it.
            var handler = _deviceRemovedHandler;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void NotifyOperationsOfDeviceRemoval()
        {
            // We allow one more weirdness - the lane could be waiting for an
            // operation to complete in one process, while asking for details
            // on a different process.  So abort any waiting function with this:
            var op = CurrentOperation;
            if (op != null)
            {
                // Only the current operation is told directly. Its DeviceRemoved passes the
                // removal on to its nested operation first.
                op.DeviceRemoved();
            }
        }

        /// <summary>
        /// Progress steps go to the current operation. With no operation running they are dropped.
        /// </summary>
        public virtual void OnProgressReport(MsrProgressReportStep step)
        {
            var op = CurrentOperation;
            if (op != null)
            {
                op.PostProgressReport(step);
            }
        }

        /// <summary>
        /// Hook run on each Authorize event before it reaches the operation. Returning false drops
        /// the event without any notice from this class.
        /// </summary>
        protected virtual bool PerformPreAuthorizationVerification(MsrOperationEventFields f)
        {
            return true;
        }

        /// <summary>
        /// Entry point for device events. Events are forwarded to the current operation, and
        /// dropped when there is none.
        /// </summary>
        protected virtual void OnOperationEvent(MsrOperationEventFields f)
        {
            // The operation can still be active with MsrOperationEventFields.MsrEventType.Dispose event,
            // but the CurrentOperation will be null
            var op = CurrentOperation;
            if (op != null)
            {
                if (f.EventType == MsrEventType.Authorize)
                {
                    if (!PerformPreAuthorizationVerification(f))
                    {
                        return;
                    }
                }

                op.PostAsyncEvent(f);
            }
        }

        /// <summary>
        /// The owning device instance, set by DeviceAttaching and cleared by DeviceDetached.
        /// Operations capture it at construction, so one created while detached gets null.
        /// </summary>
        private IMsrDeviceInstanceInternal _lane;

        public IMsrDeviceInstanceInternal DeviceInstance
        {
            get { return _lane; }
        }

        public virtual void DeviceAttaching(IMsrDeviceInstanceInternal newOwner)
        {
            _lane = newOwner;
        }

        public virtual void DeviceDetached()
        {
            _lane = null;
        }

        public virtual void DeviceAttached()
        {
        }

        public event EventHandler<MsrEventArgs> AsyncEvent;



        /// <summary>
        /// Replacing the target affects this driver's later logging at once. Operations received
        /// the target at construction.
        /// </summary>
        public IMsrLogger LogTarget
        {
            get { return _logger._logTarget; }
            set { _logger._logTarget = value; }
        }

        protected bool WillLog(MsrLogLevel level)
        {
            var log = _logger._logTarget;
            // Lets callers skip building expensive log text when nothing would be written.
            return log != null && log.WillLog(level);
        }

        /// <summary>
        /// Writes only when a target exists and accepts the level. With no target, logging is
        /// silently skipped.
        /// </summary>
        protected void LogMessage(MsrLogLevel level, string message)
        {
            var log = _logger._logTarget;
            if (log != null && log.WillLog(level))
            {
                log.LogMessage(level, message);
            }            
        }

        protected void LogMessage(MsrLogLevel level, string format, params object[] args)
        {
            var log = _logger._logTarget;
            if (log != null && log.WillLog(level))
            {
                log.LogMessage(level, format, args);
            }
        }

        /// <summary>
        /// The base recognises only IMsrDeviceDriver. The generic overload casts the result, so an
        /// unknown interface yields null.
        /// </summary>
        public virtual object GetInterface(Type t)
        {
            if (t == typeof (IMsrDeviceDriver))
            {
                return this;
            }
            return null;
        }

        public virtual T GetInterface<T>() where T : class
        {
            return (T) GetInterface(typeof (T));
        }

        public virtual MsrDeviceAttribute[] GetDeviceAttributes(IFormatProvider formatProvider, int diagnosticLevel)
        {
            // No diagnostic attributes by default. The format provider and diagnostic level are
            // unused here.
            return new MsrDeviceAttribute[0];
        }

        private bool __laneOpen;
        /// <summary>
        /// Backing state for SetLaneOpen. Subclasses read it but cannot set it directly.
        /// </summary>
        protected bool _laneOpen { get { return __laneOpen; } }

        /// <summary>
        /// OnLaneOpenChanged fires only on a real change. Setting the same value twice calls it
        /// once.
        /// </summary>
        public void SetLaneOpen(bool laneOpen)
        {
            if (_laneOpen == laneOpen)
            {
                return;
            }
            __laneOpen = laneOpen;
            OnLaneOpenChanged(laneOpen);
        }

        protected virtual void OnLaneOpenChanged(bool isOpen)
        {

        }

        /// <summary>
        /// Every feature is Unknown by default, so IsFeatureSupported returns false until a
        /// subclass reports Supported.
        /// </summary>
        public virtual MsrDeviceFeatureStatus GetFeatureStatus(MsrDeviceFeature feature)
        {
            return MsrDeviceFeatureStatus.Unknown;
        }

        public virtual bool IsFeatureSupported(MsrDeviceFeature feature)
        {
            return GetFeatureStatus(feature) == MsrDeviceFeatureStatus.Supported;
        }

        public HostSupportInternal HostSupport
        {
            get
            {
                return __hostSupport;
            }
            set
            {
                __hostSupport = value;
            }
        }

        public LocalStorageHelper LocalStorageHelper
        {
            get
            {
                return _lsh;
            }
            set
            {
                _lsh = value;
            }
        }

        /// <summary>
        /// Null while the driver is detached or when the device instance has no lane.
        /// </summary>
        protected MsrDeviceLane Lane
        {
            get
            {
                var lane = DeviceInstance;
                return lane == null ? null : lane.Lane;
            }
        }

        /// <summary>
        /// -1 when there is no lane, so callers must not treat it as a valid lane id.
        /// </summary>
        protected int LaneId
        {
            get
            {
                var lane = Lane;
                return lane == null ? -1 : lane.LaneId;
            }
        }

        /// <summary>
        /// The merchant-id and terminal-id codes store the argument and echo it back. The cast
        /// accepts null but throws InvalidCastException for a non-string. A third code answers
        /// false, and all other codes throw NotSupportedException.
        /// </summary>
        protected virtual object DeviceIoctl(int code, object arg)
        {
            switch (code)
            {
                case 65566: // set merchant id
                    MerchantId = (string)arg;
                    return arg;

                case 65570: // set terminal id
                    TerminalId = (string)arg;
                    return arg;
                case 65574:
                    return false;
            }
            throw new NotSupportedException();
        }

        public virtual object Ioctl(int code, object arg)
        {
            // Ioctls.GetDeviceType sorts the code by target. Device codes are handled here,
            // host-support codes go to the host support object, and any other kind throws.
            var afterMask = Ioctls.GetDeviceType(code);
            switch (afterMask)
            {
                case IoctlObjectType.Device:
                    return DeviceIoctl(code, arg);

                case IoctlObjectType.HostSupport:
                    // Throws NullReferenceException if no host support has been assigned yet.
                    return _hostSupport.Ioctl(code, arg);

                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// No configuration packages or checks in the base. Null is the "nothing to offer" answer
        /// for all three methods.
        /// </summary>
        public virtual byte[] GetDeviceConfigurationPackage(DeviceConfiguration config)
        {
            return null;
        }

        public virtual byte[] GetDeviceConfigurationPackage(string config)
        {
            return null;
        }

        public virtual DeviceConfiguration CheckDeviceConfiguration(DeviceConfiguration config)
        {
            return null;
        }

        [Obsolete("old v1.0 interface")]
        protected void BeforeAuthorize(MsrInputEventFields f)
        {
            // Adapter for the older interface. Fallback reason and chip mode are copied into a
            // temporary event, host support fills it, and merchant id, terminal id and host
            // control data are copied back onto the input event.
            if (_hostSupport == null) return;

            var opef = new MsrOperationEventFields();
            opef.FallbackReason = f.FallbackReason;
            opef.ChipMode = f.ChipMode;
            _hostSupport.BeforeAuthorize(f.State, opef);

            f.ExtraData["MerchantId"] = opef.MerchantId;
            f.ExtraData["TerminalId"] = opef.TerminalId;
            f.HostControlData = opef.HostControlData;
        }

        [Obsolete("old v1.0 interface")]
        protected bool IsFollowupRequired(MsrInputEventFields f)
        {
            // Without host support no follow-up is reported. Otherwise only the issuer script
            // results are passed to the decision.
            if (_hostSupport == null) return false;

            var opef = new MsrOperationEventFields();
            opef.IssuerScriptResults = f.IssuerScriptResults;
            return _hostSupport.IsFollowupRequired(f.State, opef);
        }


        public virtual IMsrSigCapOperation OpenSigCapOperation(SigCapOptions scrd)
        {
            throw new NotSupportedException();
        }

        public virtual void Reboot()
        {
            throw new NotSupportedException();
        }

        public virtual IMsrUserInputOperation OpenUserInputOperation(UserInputOptions options)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// True for a boxed true or for a string equal to "True" in any letter case. A missing
        /// setting and any other value give false.
        /// </summary>
        protected virtual bool ShouldSuppressAutoP2PE()
        {
            var val = _kernel.GetSetting(setting_SuppressAutoP2PE);
            if (val == null)
            {
                return false;
            }

            if (true.Equals(val))
            {
                return true;
            }

            if (val is String && String.Equals(bool.TrueString, (string)val, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        public virtual void Poke()
        {

        }
        protected static String NullIfBlank(String s)
        {
            return MsrLibUtil.NullIfBlank(s);
        }

        protected static bool StartsWith(string s, string prefix)
        {
            // Ordinal comparison, so culture settings cannot change the match. A null string
            // throws.
            return s.StartsWith(prefix, StringComparison.Ordinal);
        }


        /// <summary>
        /// No-op in the base. Payment operations call it through EnableUserCancel.
        /// </summary>
        protected virtual void EnableUserCancel()
        {
        }


        /// <summary>
        /// Cancels the device payment only if the given operation is still current. A late cancel
        /// from an operation that has already been replaced is logged instead.
        /// </summary>
        protected void InvokeCancelPayment(MsrDeviceOperationBase op)
        {
            if (op == CurrentOperation)
            {
                CancelPayment();
            }
            else
            {
                LogMessage(MsrLogLevel.Critical, "*** FAILSAFE *** InvokeCancelPayment called, but operation does not match");
            }
        }

        protected void InvokeCancelRequestRead(MsrDeviceCardReadOperation op)
        {
            if (op == CurrentOperation)
            {
                CancelRequestRead();
            }
            else
            {
                LogMessage(MsrLogLevel.Critical, "*** FAILSAFE *** InvokeCardReadOperation called, but operation does not match");
            }
        }

        private void AbortFailsafe(object unused)
        {
            try
            {
                LogMessage(MsrLogLevel.Warning, "AbortFailsafe: Watchdog timer expired, bringing out the big guns");
                OnAbortFailsafe();
            }
            catch (Exception ex)
            {
                LogMessage(MsrLogLevel.Critical, "AbortFailsafe: Unhandled exception: {0}", ex);
            }
        }

        /// <summary>
        /// Reboot runs first, and OnDeviceRemoved runs only if Reboot returns. The base Reboot
        /// throws NotSupportedException; the operation's watchdog catches and logs it.
        /// </summary>
        internal virtual void OnAbortFailsafe()
        {
            Reboot();
            OnDeviceRemoved();
        }

        /// <summary>
        /// Null means "not on the dispatch thread", so callers queue their work. A subclass that
        /// returns a disposable lock lets BeginTransaction and operation starts run inline, and the
        /// lock is released on dispose.
        /// </summary>
        protected virtual IDisposable AcquireDispatchThreadLock()
        {
            // Assume we always dispatch.
            return null;
        }

        [Conditional("DEBUG")]
        [Conditional("DEBUG_DISPATCH_THREADS")]
        internal static void WarnIfWrongThread(IMsrLogger logger, Thread expectedThread)
        {
            return;
        }

        [Conditional("DEBUG")]
        [Conditional("DEBUG_DISPATCH_THREADS")]
        protected void WarnIfNotQueueThread(Thread queueThread)
        {
            return;
        }

        [Conditional("DEBUG")]
        [Conditional("DEBUG_DISPATCH_THREADS")]
        protected virtual void VerifyRunningFromDispatchThread()
        {
            return;
        }

        public virtual bool IsValidationModeSupported(ValidationMode validationMode)
        {
            // Only ValidationMode.None is accepted by default.
            return validationMode == ValidationMode.None;
        }

        protected virtual MsrDeviceKeyExchangeOperation CreateKeyExchangeOperation()
        {
            return new MsrDeviceKeyExchangeOperation(this);
        }

        public virtual IMsrKeyExchangeOperation OpenKeyExchangeOperation()
        {
            // The same fast busy check as the other Open* methods. Key exchange has no mode
            // checks.
            ThrowIfBusy();

            MsrDeviceKeyExchangeOperation op = CreateKeyExchangeOperation();
            SetCurrentOperation(op);

            return op;
        }

        /// <summary>
        /// After removal, the operation is told at once and not registered. If the operation's
        /// parent is the current one, it is accepted: a top-level operation (parent null, slot
        /// empty) fills the slot, and a nested one leaves its parent as current. Any other case
        /// throws busy. Example: with payment P current, a user input U attached under P keeps P
        /// current and becomes the current user input operation.
        /// </summary>
        protected virtual void SetCurrentOperation(MsrDeviceOperationBase op)
        {
            lock (_detachLock)
            {
                // If device dropped while opening operation
                if (_removed)
                {
                    op.DeviceRemoved();
                }
                else if (__currentOperation == op.ParentOperation)
                {
                    if (__currentOperation == null)
                    {
                        __currentOperation = op;
                    }
                    // Assigned on every accepted registration, so registering an operation that is
                    // not user input clears this field.
                    _currentUserInputOperation = op as MsrDeviceUserInputOperationBase;
                }
                else
                {
                    throw new MsrDeviceBusyException();
                }
            }
        }

        private MsrDeviceUserInputOperationBase _currentUserInputOperation;

        protected MsrDeviceUserInputOperationBase CurrentUserInputOperation { get { return _currentUserInputOperation; } }

        /// <summary>
        /// Called as each operation's asynchronous completion finishes. Only matching references
        /// are cleared, so a nested operation finishing leaves its parent as the current operation.
        /// </summary>
        protected void AfterOperationCompleted(IMsrOperation operation)
        {
            LogMessage(MsrLogLevel.Verbose, "{0} operation completed", operation.OperationType.ToString());

            if (_currentUserInputOperation == operation)
            {
                _currentUserInputOperation = null;
            }

            if (__currentOperation == operation)
            {
                __currentOperation = null;
            }
        }

        private MsrDeviceOperationBase __currentOperation;

        protected MsrDeviceOperationBase CurrentOperation
        {
            get
            {
                return __currentOperation;
            }
        }

        /// <summary>
        /// An operation that still accepts a nested child does not count as busy here.
        /// SetCurrentOperation then requires the new operation's parent to match.
        /// </summary>
        protected void ThrowIfBusy()
        {
            var op = CurrentOperation;
            if (op != null && !op.CanNest)
            {
                throw new MsrDeviceBusyException();
            }
        }


        /// <summary>
        /// Base for every operation of this driver. It runs the begin/abort protocol on the
        /// dispatch thread, defers aborts on request, links at most one nested child, and marks
        /// teardown once a completing or result-bearing event is posted.
        /// </summary>
        public abstract class MsrDeviceOperationBase : MsrOperation
        {
            /// <summary>
            /// The owning driver. Operations call its protected members directly, since they are
            /// nested types of the driver.
            /// </summary>
            protected readonly MsrDeviceDriverBase kl;

            protected MsrDeviceOperationBase(MsrDeviceDriverBase device)
                : base(device.LogTarget, device.DeviceInstance)
            {
                kl = device;
                // One abort helper per operation. It tracks abort state and runs the failsafe
                // watchdog.
                _abortHelper = new AbortHelper();
            }

            private MsrDeviceOperationBase _nested;
            private MsrDeviceOperationBase _parent;
            private AbortHelper _abortHelper;
            /// <summary>
            /// True once BeginOperation has started, even if it found teardown already under way.
            /// OnAbortRequestReceived uses it to choose between failing outright and asking the
            /// subclass to abort.
            /// </summary>
            protected bool DidBegin { get { return _beginDispatched; } }
            private bool _beginDispatched;
            /// <summary>
            /// Count of open DeferAbort calls. While it is above zero, aborts are remembered in
            /// _abortDeferred and not carried out.
            /// </summary>
            private int _deferAborts;
            private bool _abortDeferred;
            /// <summary>
            /// Set through SetNestingEnabled and cleared whenever an event response is delivered,
            /// so an operation accepts a child only between its own events.
            /// </summary>
            private bool _nestingOK;

            protected abstract bool BeginOperationCore();
            protected abstract void AbortOperationCore(string message);

            /// <summary>
            /// Uses the driver's lock, so nesting links across all of this driver's operations are
            /// changed under one lock.
            /// </summary>
            private object NestLock { get { return kl._nestLock; } }

            public bool IsAbortRequested
            {
                get { return _abortHelper.IsAbortRequested; }
            }

            public bool IsAbortPending
            {
                get { return _abortHelper.IsAbortPending; }
            }

            public bool IsAborted
            {
                get { return _abortHelper.IsAborted; }
            }

            public AbortStatus AbortStatus
            {
                get { return _abortHelper.AbortStatus; }
            }

            public MsrDeviceOperationBase NestedOperation
            {
                get
                {
                    return _nested;
                }
            }

            public MsrDeviceOperationBase ParentOperation
            {
                get { return _parent; }
            }

            /// <summary>
            /// Links a child before it is registered. It fails if a child already exists, nesting
            /// is off, or teardown has started. Both links are set under the shared lock, so
            /// SetCurrentOperation then sees this operation as the child's parent.
            /// </summary>
            public void AttachNestedOperation(MsrDeviceOperationBase nested)
            {
                // OK to call off of the dispatch thread, should there be a nested operation ready to
                // go.
                lock (NestLock)
                {
                    if (_nested != null)
                    {
                        throw new MsrDeviceBusyException("ERROR: we already have a nested operation!");
                    }

                    // Yes, also a race.
                    if (!_nestingOK)
                    {
                        throw new MsrDeviceBusyException("ERROR: nesting not enabled at this time");
                    }
                    if (IsTeardownStarted)
                    {
                        throw new MsrDeviceBusyException("ERROR: cannot nest after teardown starts");
                    }

                    LogMessage(MsrLogLevel.Verbose, "AttachNestedOperation for {0} inside {1}",
                                nested.GetType().Name, GetType().Name);
                    _nested = nested;
                    nested._parent = this;
                }
            }

            /// <summary>
            /// Called from the child's BeginOperation. It repeats the attach checks and runs the
            /// subclass hook, then records that the hook ran so EndNestedOperation can pair it.
            /// </summary>
            public void BeginNestedOperation(MsrDeviceOperationBase nested)
            {
                // Only called on dispatch thread, after ours has cancelled.
                // unless of course we forgot to check for device removal...

                // Anyway, just make sure they match up.
                if (_nested != nested)
                {
                    throw new MsrDeviceBusyException("ERROR: nested != _nested");
                }
                if (!_nestingOK)
                {
                    throw new MsrDeviceBusyException("ERROR: nesting not enabled at this time");
                }
                if (IsTeardownStarted)
                {
                    throw new MsrDeviceBusyException("ERROR: cannot nest after teardown starts");
                }

                LogMessage(MsrLogLevel.Verbose, "BeginNestedOperation for {0} inside {1}",
                            nested.GetType().Name, GetType().Name);
                BeginNestedOperationCore();
                _beganNestedCore = true;
            }

            protected virtual void BeginNestedOperationCore()
            {
            }

            /// <summary>
            /// Called from the child's PostAsyncEvent when the child enters teardown. The end hook
            /// runs only if the begin hook ran. The links are then cleared, so CanNest can turn
            /// true again.
            /// </summary>
            public void EndNestedOperation(MsrDeviceOperationBase nested)
            {
                // Only called on dispatch thread, based on an operation completed event from the
                // nested operation.
                if (_nested != nested)
                {
                    // Probably won't ever hit.
                    throw new Exception("ERROR: got end-of-nested-operation notice, but operation does not match current " + "nested operation");
                }

                LogMessage(MsrLogLevel.Verbose, "EndNestedOperation for {0} inside {1}",
                            nested.GetType().Name, GetType().Name);
                if (_beganNestedCore)
                {
                    EndNestedOperationCore();
                }

                // Maybe need to hold lock for whole function, or maybe this lock is overkill...
                lock (NestLock)
                {
                    nested._parent = null;
                    _nested = null;
                }
            }

            protected virtual void EndNestedOperationCore()
            {

            }

            /// <summary>
            /// All three conditions are needed: nesting switched on, no teardown, and no existing
            /// child.
            /// </summary>
            public bool CanNest
            {
                get
                {
                    return _nestingOK && !IsTeardownStarted && _nested == null;
                }
            }

            /// <summary>
            /// Repeating the current value does nothing and writes no log line.
            /// </summary>
            public virtual void SetNestingEnabled(bool enabled)
            {
                if (_nestingOK == enabled)
                {
                    return;
                }
                LogMessage(MsrLogLevel.Verbose, "{0}: SetNestingEnabled({1})", GetType().Name, enabled.ToString());
                _nestingOK = enabled;
            }

            /// <summary>
            /// Only a top-level operation owes the driver an ending notification. A nested one
            /// returns false, so its completion does not run OnEndTransaction.
            /// </summary>
            protected bool OnOperationStarting()
            {
                // By default, if this is called with NO nested operation,
                // then this is the first operation, and should emit the
                // operation ending event...
                return ParentOperation == null;
            }

            /// <summary>
            /// Used by device removal and device-idle handling, which take care of the ending
            /// themselves.
            /// </summary>
            protected void SuppressOnOperationEnding()
            {
                _operationEndingRequired = false;
            }

            protected void RaiseOnOperationEndingIfRequired()
            {
                // The flag is cleared before calling out, so a second completing event cannot
                // raise the ending twice.
                if (_operationEndingRequired)
                {    
                    _operationEndingRequired = false;
                    OnOperationEnding();
                }
            }

            protected virtual void OnOperationEnding()
            {
                kl.OnOperationEnding();
            }

            /// <summary>
            /// The event type the application is expected to answer. It is set when an event with
            /// interruptible callbacks is posted, and cleared when an event response is delivered.
            /// </summary>
            private MsrEventType _waitingForApplication;

            protected internal bool IsWaitingForApplicationResponse
            {
                get { return _waitingForApplication != MsrEventType.None; }
            }

            protected internal MsrEventType WaitingForApplicationResponse
            {
                get { return _waitingForApplication; }
            }

            [Conditional("DEBUG")]
            [Conditional("DEBUG_DISPATCH_THREADS")]
            protected void VerifyRunningFromDispatchThread()
            {
                return;
            }

            /// <summary>
            /// Counts deferrals even during teardown, so later EndDeferAbort calls stay balanced.
            /// Only the log line is skipped.
            /// </summary>
            public void DeferAbort()
            {
                lock (eventSyncRoot)
                {
                    var newCount = ++_deferAborts;
                    if (IsTeardownStarted)
                    {
                        return;
                    }
                    LogMessage(MsrLogLevel.Debug4,
                        "(SafeAbort) Deferring aborts ({0})", newCount);
                }
            }

            /// <summary>
            /// For example, two DeferAbort calls leave the count at 2, and an abort arriving then
            /// only sets _abortDeferred. The first EndDeferAbort drops the count to 1 and returns
            /// false. The second drops it to 0, runs AbortOperationCore under the event lock and
            /// returns true. During teardown it only decrements.
            /// </summary>
            public bool EndDeferAbort()
            {
                lock (eventSyncRoot)
                {
                    var newCount = --_deferAborts;
                    if (IsTeardownStarted)
                    {
                        return false;
                    }
                    LogMessage(MsrLogLevel.Debug4,
                        "(SafeAbort) EndDeferAbort: new count ({0}), pending {1}", newCount, _abortDeferred);
                    if (newCount == 0 && _abortDeferred)
                    {
                        try
                        {
                            _abortDeferred = false;
                            // The flag is cleared before the call, so an exception thrown from the
                            // abort does not cause it to be retried.
                            AbortOperationCore(AbortMessage);
                        }
                        catch (Exception ex)
                        {
                            LogMessage(MsrLogLevel.Critical,
                                "*** FAILSAFE *** Unhandled exception in AbortOperationCore: {0}", ex);
                        }

                        return true;
                    }
                    return false;
                }
            }

            protected IDisposable TryAcquireDispatchThreadLock()
            {
                return kl.AcquireDispatchThreadLock();
            }

            public void ExecuteOnDispatchThread(DispatchType dt, Action a)
            {
                kl.PostToDispatchThread(dt, a);
            }

            protected void DeliverApplicationCommand(Action a, string description)
            {
                DeliverApplicationCommandOrEventResponse(a, description, false);
            }

            /// <summary>
            /// The aborted/teardown check is made when the queued item runs, not when it is queued,
            /// so a response that was overtaken by an abort is discarded.
            /// </summary>
            private void DeliverApplicationCommandOrEventResponse(Action a,
                string description, bool isEventResponse)
            {
                ExecuteOnDispatchThread(DispatchType.ApplicationResponse, () =>
                {
                    if (IsAborted || IsTeardownStarted)
                    {
                        // The operation is sufficiently dead that we don't even want
                        // to touch it.  Life is good.
                        LogMessage(MsrLogLevel.Critical,
                            "(SafeAbort) *** FAILSAFE *** Not delivering {0}, operation was aborted/ended " +
                                "while switching to dispatch thread", description);
                        return;
                    }

                    if (isEventResponse)
                    {
                        // Event responses close the nesting window and clear the waiting marker
                        // before the handler runs. A handler can then reopen nesting for its next
                        // step.
                        SetNestingEnabled(false);
                        _waitingForApplication = MsrEventType.None;
                    }

                    // Yes, it could still be Pending (Waiting for a Nest to end), or
                    // Aborting (running AbortOperationCore right now)
                    a();
                });
            }

            protected void DeliverApplicationEventResponse(Action a)
            {
                DeliverApplicationCommandOrEventResponse(a,
                    string.Format("'{0}' event response",
                    WaitingForApplicationResponse), true);
            }

            /// <summary>
            /// Runs on the dispatch thread. If begin never ran, the operation fails directly.
            /// Otherwise the subclass abort runs at once or waits for the last EndDeferAbort.
            /// Either way the watchdog is stopped once the abort has been handed over.
            /// </summary>
            private void OnAbortRequestReceived()
            {
                if (!_beginDispatched)
                {
                    FailOperation(MsrOperationResult.Aborted, true, AbortMessage);
                }
                else
                {
                    LogMessage(MsrLogLevel.Debug1,
                        "(SafeAbort) Abort request received by dispatch thread, defer={0}", _deferAborts);
                    if (_deferAborts > 0)
                    {
                        _abortDeferred = true;
                    }
                    else
                    {
                        AbortOperationCore(AbortMessage);
                    }
                    _abortHelper.StopWatchdog();
                }
            }

            /// <summary>
            /// With the dispatch-thread lock held, the operation begins inline and its result is
            /// returned. Otherwise begin is queued and true is reported, and a later failure there
            /// becomes a DriverError failure event.
            /// </summary>
            protected sealed override bool DoBegin()
            {
                using (var drLock = TryAcquireDispatchThreadLock())
                {
                    if (drLock != null)
                    {
                        return BeginOperation();
                    }
                    else
                    {
                        ExecuteOnDispatchThread(DispatchType.BeginOperation, InvokeBeginOperation);
                        return true;
                    }
                }
            }

            private void InvokeBeginOperation()
            {
                bool ok;
                try
                {
                    // Exceptions are caught here because no caller is waiting on the queued begin
                    // to receive them.
                    ok = BeginOperation();
                }
                catch (Exception ex)
                {
                    ok = false;
                    LogMessage(MsrLogLevel.Error,
                        "Exception thrown while starting operation: {0}", ex);
                }

                if (!ok)
                {
                    FailOperation(MsrOperationResult.DriverError, true, "Unable to begin operation");
                }
            }

            private bool _beganNestedCore;
            private bool _operationEndingRequired;

            /// <summary>
            /// Order: mark as begun, skip if already tearing down, decide whether the ending
            /// notification is owed, tell the parent, then start the subclass work. The parent's
            /// nesting checks can throw before the subclass starts.
            /// </summary>
            private bool BeginOperation()
            {
                _beginDispatched = true;
                if (IsTeardownStarted)
                {
                    LogMessage(
                        MsrLogLevel.Warning,
                        "*** FAILSAFE *** BeginOperation() called after teardown started");
                    return true;
                }
                _operationEndingRequired = OnOperationStarting();
                if (ParentOperation != null)
                {
                    ParentOperation.BeginNestedOperation(this);
                }
                return BeginOperationCore();
            }


            /// <summary>
            /// The ending notification is suppressed, the child is told first, and the base removal
            /// handling is queued to the dispatch thread.
            /// </summary>
            public override void DeviceRemoved()
            {
                SuppressOnOperationEnding();
                MsrDeviceOperationBase nested = NestedOperation;
                if (nested != null)
                {
                    nested.DeviceRemoved();
                }
                ExecuteOnDispatchThread(DispatchType.DeviceRemoved, CallBaseDeviceRemoved);
            }

            // Closure fun.
            private void CallBaseDeviceRemoved()
            {
                // Wraps base.DeviceRemoved in a method so it can be passed as an Action to
                // ExecuteOnDispatchThread.
                base.DeviceRemoved();
            }

            protected sealed override void PreBeginAbortCore(string message)
            {
                // Aborts before begin take the same path. OnAbortRequestReceived then sees that
                // begin has not run and fails the operation directly.
                AbortCore(message);
            }

            protected sealed override void AbortCore(string message)
            {
                // Starts a ten-second watchdog, so a subclass abort that never reaches teardown
                // ends in the failsafe. A second abort request returns false here and is ignored.
                if (!_abortHelper.InitiateAbort(AbortFailsafe, (int)TimeSpan.FromSeconds(10).TotalMilliseconds))
                {
                    LogMessage(MsrLogLevel.Warning,
                        "(SafeAbort) *** FAILSAFE *** Abort already requested, ignoring");
                    return;
                }
                MsrDeviceOperationBase nested = NestedOperation;
                if (nested != null && !nested.IsTeardownStarted)
                {
                    // The child is asked to abort first, unless it is already tearing down, so its
                    // own watchdog and cancellation start alongside the parent's.
                    nested.RequestAbort(message);
                }
                ExecuteOnDispatchThread(DispatchType.Abort, OnAbortRequestReceived);
            }

            private void AbortFailsafe(object unused)
            {
                AbortFailsafe();
            }

            /// <summary>
            /// The failsafe acts only if the operation has not reached teardown by the time the
            /// watchdog fires. Any exception from the driver's recovery is logged and not thrown.
            /// </summary>
            private void AbortFailsafe()
            {
                try
                {
                    if (!IsTeardownStarted)
                    {
                        LogMessage(MsrLogLevel.Warning, "AbortFailsafe: Watchdog timer expired, bringing out the big guns");
                        kl.OnAbortFailsafe();
                    }
                }
                catch (Exception ex)
                {
                    LogMessage(MsrLogLevel.Critical, "AbortFailsafe: Unhandled exception: {0}", ex);
                }
            }

            protected override void OnAsyncOperationCompleted()
            {
                // Clears the driver's current-operation references that point at this operation,
                // freeing the slot for the next Open* call.
                kl.AfterOperationCompleted((IMsrOperation) this);
            }

            /// <summary>
            /// A device-idle report while the operation is still active ends it as a DriverError
            /// failure. During teardown it is the normal DeviceIdle completion. The child is
            /// notified first, and reports after completion are ignored.
            /// </summary>
            public virtual void PostDeviceIdle()
            {
                if (AsyncCompleted)
                {
                    LogMessage(MsrLogLevel.Critical, "*** FAILSAFE *** Ignoring unexpected device-idle notification for completed operation");
                    return;
                }

                MsrDeviceOperationBase nested = NestedOperation;
                if (nested != null)
                {
                    nested.PostDeviceIdle();
                }

                SuppressOnOperationEnding();
                MsrOperationEventFields f = new MsrOperationEventFields();
                if (!IsTeardownStarted)
                {
                    LogMessage(MsrLogLevel.Warning, "Unexpected DeviceIdle event mid-operation, terminating");
                    f.EventType = MsrEventType.OperationFailed;
                    f.Result = MsrOperationResult.DriverError;
                }
                else
                {
                    f.EventType = MsrEventType.DeviceIdle;
                }
                f.OperationType = OperationType;
                f.OperationComplete = true;
                f.NotificationType = MsrEventNotificationType.Informational;
                // This completing event goes through the normal PostAsyncEvent path, which handles
                // teardown, nesting end and delivery.
                PostAsyncEvent(f);
            }

            /// <summary>
            /// Wraps completion callbacks so the application's answer is handled on the dispatch
            /// thread. It drops events after completion. The first event that completes the
            /// operation or carries a result ends nesting and stops the watchdog. Completion also
            /// raises the owed ending notification.
            /// </summary>
            public override void PostAsyncEvent(MsrOperationEventFields f)
            {
                MsrEventInternalCallbacks cb = f.EventCallbacks;
                if (cb != null)
                {
                    if (cb.EventComplete != null)
                    {
                        // The original is captured in a local first, so the new lambda calls it
                        // and not itself after the property is overwritten.
                        Action<MsrEventInternalCallbacks> originalEventComplete = cb.EventComplete;
                        f.EventCallbacks.EventComplete =
                            (cb2) =>
                            {
                                DeliverApplicationEventResponse(() => originalEventComplete(cb2));
                            };
                    }
                }

                if (AsyncCompleted)
                {
                    LogMessage(MsrLogLevel.Warning, "*** WARNING: Dropping {0} event raised after operation completed", DescribeEvent(f));
                    return;
                }

                // A set Result counts as entering teardown even without OperationComplete. This is
                // why SignatureData events have their result forced back to Unspecified.
                if (f.OperationComplete || f.Result != MsrOperationResult.Unspecified)
                {
                    if (!IsTeardownStarted)
                    {
                        // Don't care about a nested end if we're in teardown.
                        if (ParentOperation != null)
                        {
                            ParentOperation.EndNestedOperation(this);
                        }
                        if (_abortHelper.StopWatchdog())
                        {
                            LogMessage(MsrLogLevel.Information,
                                "(SafeAbort) Operation entering teardown phase, canceling watchdog");
                        }
                    }
                }

                if (f.OperationComplete)
                {
                    RaiseOnOperationEndingIfRequired();
                }

                // Only interruptible callbacks mark the operation as waiting on the application.
                // The mark is cleared when the response is delivered.
                if (f.EventCallbacks != null && f.EventCallbacks.CanInterrupt)
                {
                    _waitingForApplication = f.EventType;
                }

                base.PostAsyncEvent(f);
            }
        }

    }
}
