/*
 * Runs one card payment on an MsrLib device as a small state machine shared by the caller's
 * thread, a long-running operation thread and the device's event handler. The caller either starts
 * with ReadCardAsync, which pauses the device after the card is read, and then calls
 * RunPaymentAsync to resume it, or calls RunPaymentAsync directly. StartPaymentOperation opens the
 * device operation and hooks HandleMsrPaymentOperationEvents. It then runs RunOperation, which
 * blocks until the device finishes and then settles the result. Device events drive key exchange,
 * online authorization, POS referrals, DCC prompting and signature verification, each writing the
 * shared _gatewayResponse and _gatewayResponseEvent that ReturnPaymentResult delivers. An approved
 * result must be confirmed with AcknowledgeApproval, and EndAsync aborts any unfinished flow
 * before returning the run task.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using MsrLib;
using MsrLib.Logging;
using MsrLib.SigCap;
using WelsaLor.ResourceStrings;
using WelsaLor.TransFlow;
using ICSharpCode.SharpZipLib.Core;
using WelsaLor.TransFlow.Events;
using WelsaLor.TransFlow.Offline;
using WelsaLor.Offline;
using PellaRen.StoreAndForwardComponent;
using Newtonsoft.Json;
using WelsaLor.ReceiptData;

namespace WelsaLor.PoiDrivers
{
    /// <summary>
    /// Handles processing for device drivers that use the MsrLib framework
    /// Note that it has very small knowledge about any particular device drivers.
    /// Anything that is device-specific is handled via calls to methods defined in MsrDevice
    /// That said, it is HIGHLY LIKELY that there are subtle differences between devices
    /// that cannot be bypassed here without copying the entire thing. There are differences
    /// in some MSR events that happen or don't happen on some devices vs. others, for instance.
    /// Probably the most reliable level for copying would be just out here, since there is very
    /// little device-specific code in here.
    /// </summary>
    public class MsrLibPaymentDriver : IMsrLogger, IDisposable
    {
        /// <summary>
        /// When true, chip transactions are authorized forced online in AuthorizeOnline, and a chip
        /// PaymentComplete or OperationFailed in the Referred host state takes the offline approval
        /// or referral paths; derived drivers turn it on.
        /// </summary>
        protected virtual bool SupportsOfflineChipApproval { get { return false; } }
        /// <summary>
        /// DCC prompting runs only when this is true and the payment request also has EnableDCC
        /// set.
        /// </summary>
        protected virtual bool SupportsDccPrompting { get { return false; } }
        /// <summary>
        /// Always false here; derived drivers override it to report that a forced swipe is
        /// available.
        /// </summary>
        public virtual bool SupportsForcedCardSwipe { get { return false; } }

        /// <summary>
        /// Guards flow state changes together with the completion sources and flags they touch; the
        /// transition code in RunOperation's finally, AcknowledgeApproval, RunPaymentAsync,
        /// HandleCardReadEvent, HandleFailureEvent and EndAsync all hold it.
        /// </summary>
        private readonly object OperationStateLock = new object();
        /// <summary>
        /// Cancelled once by Abort and never reset; its token is handed to the POS callbacks, so a
        /// blocked referral or signature wait ends with OperationCanceledException after an abort.
        /// </summary>
        private CancellationTokenSource _abortingFlow = new CancellationTokenSource();
        private readonly IMsrLogger _logger;
        private readonly IMsrDeviceInstance _device;
        private AlsaNiaProcessor _gateway;
        private bool _disposed;
        /// <summary>
        /// Tracks whether the signature step is pending or done, so that verification runs at most
        /// once across the PaymentComplete, signature events and RunOperation paths.
        /// </summary>
        private SignatureEventState _signatureEventState;
        /// <summary>
        /// Set by HandlePaymentCompleteEvent; afterwards OperationFailed events are ignored and a
        /// finished signature event returns the result straight away.
        /// </summary>
        private bool _gotPaymentComplete;
        /// <summary>
        /// Set by ReturnPaymentResult when the delivered result is an approval; RunOperation's
        /// finally then parks the flow in WaitingForApprovalAck until AcknowledgeApproval clears
        /// it.
        /// </summary>
        private bool _unackedApproval;
        /// <summary>
        /// Set when the POS approves a referral that had no device callback to answer; later
        /// OperationFailed events are then ignored so the approval is kept.
        /// </summary>
        private bool _referralApproved;
        /// <summary>
        /// Card or authorize event kept for the Referral handler and attached to the final result
        /// as CardEventData.
        /// </summary>
        private MsrOperationEventArgs _cardEventData;

        /// <summary>
        /// Set the underlying payment processor that will be used to process the transaction.
        /// </summary>
        public void SetPaymentProcessor(AlsaNiaProcessor newGateway)
        {
            // The swap is made under the same lock that guards flow state changes.
            lock (OperationStateLock)
            {
                _gateway = newGateway;
            }
        }

        /// <summary>
        /// true if the transaction has been approved (implies IsAborted is false)
        /// </summary>
        public bool Approved { get { return _gatewayResponse != null && _gatewayResponse.IsApproved; } }

        /// <summary>
        /// true if an Abort() call is in effect (implies Approved is false)
        /// </summary>
        public bool IsAborted { get { return _abortingFlow.IsCancellationRequested; } }

        /// <summary>
        /// Cleans up everything. Once this is called, nothing is valid. There is no way to reset it.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
        }

        /// <summary>
        /// When true, payment operation events are traced in detail.
        /// </summary>
       public bool TraceInputEvents { get; set; }

        /// <summary>
        /// The CancellationToken for this instance.
        /// </summary>
        public CancellationToken AbortToken { get { return _abortingFlow.Token; } }

        /// <summary>
        /// Usual paths: NotStarted to ReadingCard to WaitingForPayment to ProcessingPayment, or
        /// NotStarted straight to ProcessingPayment; ReadingCard becomes PaymentReadingCard if
        /// RunPaymentAsync arrives before the card event. After an approved result the flow waits
        /// in WaitingForApprovalAck, and Complete is the final state.
        /// </summary>
        private enum FlowState
        {
            NotStarted,
            ReadingCard,
            /// <summary>
            /// Card has been read and the device is held interrupted until RunPaymentAsync supplies
            /// payment options.
            /// </summary>
            WaitingForPayment,
            /// <summary>
            /// RunPaymentAsync has been called but the card read event has not arrived;
            /// HandleCardReadEvent resumes with the stored options.
            /// </summary>
            PaymentReadingCard,
            ProcessingPayment,
            /// <summary>
            /// An OperationFailed arrived while only reading the card; a later RunPaymentAsync
            /// returns the stored failure at once.
            /// </summary>
            ReadFailed,
            Complete,
            /// <summary>
            /// Approval was acknowledged while the operation thread was still running;
            /// RunOperation's finally moves on to Complete.
            /// </summary>
            WaitingForDeviceIdle,
            /// <summary>
            /// Approved result delivered but not yet acknowledged by the caller.
            /// </summary>
            WaitingForApprovalAck
        }

        /// <summary>
        /// Reads the volatile backing field, so threads that do not hold the lock still see the
        /// latest state.
        /// </summary>
        private FlowState CurrentState { get { return __currentState; } }

        /// <summary>
        /// Written only through GotoState.
        /// </summary>
        private volatile FlowState __currentState;

        /// <summary>
        /// POS callbacks for referrals and signature verification, set by RunPaymentAsync; those
        /// paths rely on it having been called.
        /// </summary>
        private AlsaNiaDriverCallbacks _pfcb;
        /// <summary>
        /// Device operation opened by StartPaymentOperation; null before that, which UpdateDisplay
        /// and Abort's default branch depend on.
        /// </summary>
        private IMsrPaymentOperation _payop;
        /// <summary>
        /// Card-read callbacks kept from the interrupted read in the ReadCardAsync path, used later
        /// to resume the device with payment options.
        /// </summary>
        private ICardReadEventCallbacks _readcb;

        /// <summary>
        /// NoSignature is the starting value, WaitingForSignature means PaymentComplete asked for a
        /// signature that has not arrived, and AlreadyVerified blocks any further verification.
        /// </summary>
        private enum SignatureEventState
        {
            NoSignature,
            AlreadyVerified,
            WaitingForSignature
        }

        /// <summary>
        /// Latest processor response; authorization, referral approval, failure handling, a
        /// declined signature and Abort each overwrite it, and ReturnPaymentResult reports
        /// whichever came last.
        /// </summary>
        private PaymentProcessorResponseData _gatewayResponse;
        /// <summary>
        /// Device event paired with _gatewayResponse; cleared to null when the response comes from
        /// Abort or a declined signature.
        /// </summary>
        private MsrOperationEventArgs _gatewayResponseEvent;
        /// <summary>
        /// Recreated in StartPaymentOperation and updated from every device event except CardRead.
        /// </summary>
        private PaymentStateData _paymentStateData;
        /// <summary>
        /// Non-null once RunPaymentAsync has been called, which is how a second call is refused.
        /// </summary>
        private PaymentDriverPaymentOptions _paymentRequest;
        /// <summary>
        /// The amount passed to the device with the original call to RunPayment
        /// </summary>
        private decimal? _beginPaymentOriginalAmount;
        /// <summary>
        /// Rate details from the last DCC prompting, possibly null; read by IncludeDccRate and
        /// copied onto results by FillPaymentOperationData.
        /// </summary>
        private DccRateResponseData _dccReply;
        /// <summary>
        /// Options held while RunPaymentAsync waits for the card read in PaymentReadingCard.
        /// </summary>
        private PaymentDriverPaymentOptions _newPaymentOptions;
        /// <summary>
        /// Completed at most once with the card event, a decline or a failure, then set to null so
        /// later paths see it as consumed.
        /// </summary>
        private TaskCompletionSource<PaymentDriverEvent> _readCardResult;
        /// <summary>
        /// Result kept when the read failed, so that a later RunPaymentAsync in ReadFailed can
        /// return it.
        /// </summary>
        private PaymentDriverEvent _readFailedEvent;
        /// <summary>
        /// Completed once with the payment result; taken with Interlocked.Exchange in
        /// ReturnPaymentResult so only one path can complete it.
        /// </summary>
        private TaskCompletionSource<PaymentDriverEvent> _runPaymentResult;
        /// <summary>
        /// The RunOperation task, or an already completed task when the operation never started;
        /// EndAsync returns it.
        /// </summary>
        private Task _runTask;

        /// <summary>
        /// Exposes the device operation, which is null until StartPaymentOperation opens it.
        /// </summary>
        public IMsrPaymentOperation PaymentOperation
        {
            get
            {
                return _payop;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WelsaLor.PoiDrivers.MsrLibPaymentDriver"/> class.
        /// </summary>
        /// <param name="device">Device.</param>
        public MsrLibPaymentDriver(IMsrDeviceInstance device)
            : this(device, new WelsaLor.TransFlow.PaymentProcessorWrapper())
        {
        }

        /// <summary>
        /// The logger comes from the device; using a PaymentProcessorWrapper as the gateway, as the
        /// other constructor does, lets RunPaymentAsync wrap a new processor later.
        /// </summary>
        public MsrLibPaymentDriver(IMsrDeviceInstance device, AlsaNiaProcessor gateway)
        {
            _device = device;
            _logger = device.GetLogger();
            _gateway = gateway;
        }

        /// <summary>
        /// Called within StartPaymentOperation, so it has acccess to _paymentStateData and everything else that gets
        /// set up there. Meant to be overridden in drivers that need to do some set up before the operation starts.
        /// </summary>
        /// <returns>true if everything proceeds, false to abort</returns>
        protected virtual bool OnBeforeStartPaymentOperation(PaymentOptions options)
        {
            // The base driver needs no set-up and always lets the operation start.
            return true;
        }

        /// <summary>
        /// Starts the payment operation.
        /// </summary>
        /// <param name="caller">Caller.</param>
        protected void StartPaymentOperation(string caller, MsrLib.PaymentOptions options)
        {
            // The caller's options object is changed here: key exchange is deferred whenever the
            // processor lacks key exchange credentials.
            if (!_gateway.HasCredentialsForKeyExchange)
                options.DeferKeyExchange = true;
            // Fresh state data per operation, created before the hook so that overrides can use
            // it.
            _paymentStateData = new PaymentStateData();
            _paymentStateData.ValidationMode = options.ValidationMode;

            // A false return finishes pending read or run tasks with PaymentDeclined and moves to
            // Complete without opening the device operation.
            if (!OnBeforeStartPaymentOperation(options))
            {
                LogMessage(MsrLogLevel.Error, "Driver failed StartPayment request");
                SetStartPaymentOperationFailed();
                return;
            }
            try
            {
                // An open failure is handled the same way as a refused hook.
                _payop = _device.OpenPaymentOperation(options);
            }
            catch (Exception ex)
            {
                LogMessage(MsrLogLevel.Error, "Could not open payment operation: {0}", ex);
                SetStartPaymentOperationFailed();
                return;

            }
            // The handler is attached before Begin, so no event from the started operation can be
            // missed.
            _payop.Event += HandleMsrPaymentOperationEvents;
            _payop.Begin(); // do this before spawning the next task, so caller can call Abort() if needed
            // A dedicated long-running thread is used because RunOperation blocks in Run with an
            // infinite timeout and then may block again on signature verification.
            _runTask = Task.Factory.StartNew(RunOperation, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// Completes whichever tasks are pending with PaymentDeclined and sets a completed
        /// _runTask, so EndAsync still has a task to return when no operation ever ran.
        /// </summary>
        private void SetStartPaymentOperationFailed()
        {
            if (_readCardResult != null)
            {
                _readCardResult.SetResult(new PaymentDriverEvent(PaymentDriverEventType.PaymentDeclined, null));
            }
            if (_runPaymentResult != null)
            {
                _runPaymentResult.SetResult(new PaymentDriverEvent(PaymentDriverEventType.PaymentDeclined, null));
            }
            
            _runTask = Task.CompletedTask; // matching EndAsync()
            GotoState(FlowState.Complete, nameof(SetStartPaymentOperationFailed));
        }

        /// <summary>
        /// Runs only when PaymentComplete asked for a signature and no signature event followed; it
        /// asks the POS with no signature data and no device callback, blocking until answered, and
        /// a cancellation simply ends the wait.
        /// </summary>
        private void VerifySignatureIfRequired()
        {
            if (_signatureEventState != SignatureEventState.WaitingForSignature) return;
            try
            {
                if (_abortingFlow.IsCancellationRequested) return;
                LogMessage(MsrLogLevel.Trace, "Initiating signature verification process for non-sigcap device");
                VerifySignatureAsync(null, null).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
            }
        }

        private void RunOperation()
        {
            // Names the thread so log entries from the operation can be told apart.
            Thread.CurrentThread.Name = $"{nameof(MsrLibPaymentDriver)}.{nameof(RunOperation)}";
            try
            {
                // Blocks until the device operation finishes; device events go to
                // HandleMsrPaymentOperationEvents in the meantime.
                _payop.Run(null, Timeout.Infinite, true);
                _payop.Dispose();

                // A declined signature replaces _gatewayResponse before the processor follow-up
                // runs and before the result is returned, so the decline is what gets reported.
                VerifySignatureIfRequired();
                _gateway.Followup();
                // When a result was already delivered, _runPaymentResult is null and this call
                // only records the event in _readFailedEvent.
                ReturnPaymentResult();
            }
            finally
            {
                // Pending tasks are completed with null so awaiters never hang if Run throws or
                // the operation ends before a result is delivered. Then an unacknowledged approval
                // parks the flow in WaitingForApprovalAck, and any other state except ReadFailed
                // or Complete becomes Complete.
                lock (OperationStateLock)
                {
                    if (_runPaymentResult != null)
                    {
                        _runPaymentResult.SetResult(null);
                        _runPaymentResult = null;
                    }
                    if (_readCardResult != null)
                    {
                        _readCardResult.SetResult(null);
                        _readCardResult = null;
                    }
                    var state = CurrentState;
                    if (_unackedApproval)
                    {
                        _unackedApproval = false;
                        GotoState(FlowState.WaitingForApprovalAck, nameof(RunOperation));// wait for AcknowledgeApproval
                    }
                    else if (state != FlowState.ReadFailed && state != FlowState.Complete)
                    {
                        GotoState(FlowState.Complete, nameof(RunOperation));
                    }
                }
            }
        }

        /// <summary>
        /// Complete needs nothing. WaitingForApprovalAck becomes Complete. During ProcessingPayment
        /// the flag is cleared and the state becomes WaitingForDeviceIdle, so RunOperation's
        /// finally later moves to Complete instead of waiting. Other states are logged and ignored.
        /// </summary>
        public void AcknowledgeApproval()
        {
            lock (OperationStateLock)
            {
                LogMessage(MsrLogLevel.Trace, "AcknowledgeApproval called in state {0}, _unackedApproval is {1}", CurrentStateName, _unackedApproval.ToString());
                switch (CurrentState)
                {
                    case FlowState.Complete:
                        break;
                    case FlowState.WaitingForApprovalAck:
                        _unackedApproval = false;
                        GotoState(FlowState.Complete, nameof(AcknowledgeApproval));
                        break;
                    case FlowState.ProcessingPayment:
                        _unackedApproval = false;
                        GotoState(FlowState.WaitingForDeviceIdle, nameof(AcknowledgeApproval));
                        break;
                    default:
                        LogMessage(MsrLogLevel.Warn, "*FIXME* AcknowledgeApproval called in unexpected state {0} (_runPaymentResult == null? {1}), ignoring", CurrentStateName, _runPaymentResult == null);
                        break;
                }

            }
        }

        public string CurrentStateName { get { return CurrentState.ToString(); } }

        /// <summary>
        /// Allowed only from NotStarted. The completion source exists before the operation starts
        /// so a start failure can decline it. It completes with the card event, a failure result,
        /// or null if the operation ends first.
        /// </summary>
        public Task<PaymentDriverEvent> ReadCardAsync(PaymentOptions request)
        {
            if (CurrentState != FlowState.NotStarted)
                throw new InvalidOperationException("The payment operation has already been started");

            _readCardResult = new TaskCompletionSource<PaymentDriverEvent>();
            GotoState(FlowState.ReadingCard, nameof(ReadCardAsync));

            StartPaymentOperation(nameof(ReadCardAsync), request);

            return _readCardResult.Task;
        }

        /// <summary>
        /// Not awaited by RunPaymentAsync, so the POS DCC prompt does not hold its lock. After
        /// prompting, the options are applied under the callbacks' SyncRoot only if the read is
        /// still in progress; otherwise they are dropped. Any exception aborts the whole flow.
        /// </summary>
        private async Task StartDccPromptingThenUpdatePaymentOptions(
                ICardReadEventCallbacks readcb,
                PaymentDriverPaymentOptions newPaymentOptions,
                MsrOperationEventArgs e)
        {
            try
            {
                await PerformDccPromptingAsync(newPaymentOptions, e);
                lock (_readcb.SyncRoot)
                {
                    if (!_readcb.IsInProgress)
                    {
                        LogMessage(MsrLogLevel.Debug, "After DCC prompting, operation is no longer in progress");
                        return;
                    }
                    readcb.UpdatePaymentOptions(newPaymentOptions);
                }
            }
            catch (Exception ex)
            {
                LogMessage(MsrLogLevel.Warn, "Unexpected exception trying to resume payment operation: {0}", ex);
                Abort();
            }
        }

        /// <summary>
        /// Only one call per instance. The request, original amount, callbacks and completion
        /// source are recorded before the state switch, because every branch, including the early
        /// return for ReadFailed, completes or returns that completion source.
        /// </summary>
        public Task<PaymentDriverEvent> RunPaymentAsync(PaymentDriverPaymentOptions paymentRequest, AlsaNiaDriverCallbacks cb, AlsaNiaProcessor newProcessor = null)
        {
            if (_paymentRequest != null) throw new InvalidOperationException("RunPayment has already been called");

            (_gateway as WelsaLor.TransFlow.PaymentProcessorWrapper)?.WrapProcessor(newProcessor);

            _paymentRequest = paymentRequest;
            // Kept so that PerformDccPrompting can restore the amount before prompting again.
            _beginPaymentOriginalAmount = _paymentRequest.Amount;
            _pfcb = cb;
            _runPaymentResult = new TaskCompletionSource<PaymentDriverEvent>();

            lock (OperationStateLock)
            {
                FlowState newState;
                switch (CurrentState)
                {
                    case FlowState.NotStarted:
                        StartPaymentOperation(nameof(RunPaymentAsync), paymentRequest);
                        // If start fails, for example when OnBeforeStartPaymentOperation returns
                        // false, the state is already Complete and the task is already declined;
                        // that state is kept rather than overwritten with ProcessingPayment.
                        newState = CurrentState == FlowState.Complete ? FlowState.Complete : FlowState.ProcessingPayment;
                        break;
                    case FlowState.ReadingCard:
                        newState = FlowState.PaymentReadingCard;
                        // The card event has not arrived yet; HandleCardReadEvent applies these
                        // options when it does.
                        _newPaymentOptions = paymentRequest;
                        break;
                    case FlowState.ReadFailed:
                        newState = FlowState.Complete;
                        // The stored failure completes the new _runPaymentResult and that task is
                        // returned; this return skips GotoState, so the state stays ReadFailed.
                        return ReturnPaymentResult(_readFailedEvent);
                    case FlowState.WaitingForPayment:
                        if (SupportsDccPrompting && _paymentRequest.EnableDCC)
                        {
                            var cardEventData = _cardEventData;
                            // The DCC prompt continues in the background and resumes the read
                            // itself when done.
                            StartDccPromptingThenUpdatePaymentOptions(_readcb, paymentRequest, cardEventData);
                        }
                        else
                        {
                            _readcb.UpdatePaymentOptions(paymentRequest);
                        }

                        // Cleared here; the Authorize event sets it again from the resumed
                        // operation.
                        _cardEventData = null;
                        newState = FlowState.ProcessingPayment;
                        break;
                    default:
                        throw new InvalidOperationException("RunPaymentAsync called in unexpected state " + CurrentStateName);
                }
                GotoState(newState, nameof(RunPaymentAsync));
                return _runPaymentResult.Task;
            }
        }

        /// <summary>
        /// The IMsrLogger members forward unchanged to the device's logger, so driver and device
        /// log through one sink.
        /// </summary>
        public bool WillLog(MsrLogLevel level)
        {
            return _logger.WillLog(level);
        }

        public void LogMessage(MsrLogLevel level, string message)
        {
            _logger.LogMessage(level, message);
        }

        public void LogMessage(MsrLogLevel level, string format, params object[] args)
        {
            _logger.LogMessage(level, format, args);
        }

        /// <summary>
        /// With no argument passed, the compiler supplies the calling member's name.
        /// </summary>
        protected string GetCurrentMethod([CallerMemberName] string caller = null)
        {
            return caller;
        }

        /// <summary>
        /// A plain numeric cast, so it relies on both enums using the same underlying values.
        /// </summary>
        private ReferralType ConvertReferralType(MsrLib.ReferralType rt)
        {
            return (ReferralType)rt;
        }

        /// <summary>
        /// Dispatches each device event. Several handlers block on the processor or the POS before
        /// returning, which holds up the device until the event is answered.
        /// </summary>
        private void HandleMsrPaymentOperationEvents(object sender, MsrOperationEventArgs e)
        {
            var payop = _payop;
            if (TraceInputEvents)
                SynolixLane.TraceOperationEvent(_logger, payop, e);
            else
                LogMessage(MsrLogLevel.Trace, "Payment operation event: {0}", e.EventType.ToString());
            // CardRead events are dispatched without updating the payment state data.
            if (e.EventType != MsrEventType.CardRead)
                _paymentStateData.Update(_payop, e);
            switch (e.EventType)
            {
                case MsrEventType.KeyExchange:
                    HandleKeyExchangeEvent(e);
                    break;
                case MsrEventType.CardRead:
                    HandleCardReadEvent(e);
                    break;
                case MsrEventType.Authorize:
                    // The event is stored after authorizing so the Referral handler and the final
                    // result can use it.
                    AuthorizeOnline(e);
                    _cardEventData = e;
                    // we don't wait for the auth response from the device, we put up our own "card was read" event
                    break;
                case MsrEventType.Referral:
                    // The referral result from the POS is waited for here, and the device callback
                    // receives any approval.
                    CallForAuthorization(ConvertReferralType(e.ReferralType), e.GetEventCallbacks<IAuthorizeEventCallbacks>(), _cardEventData);
                    // in this case we DO wait for the authcb to be consumed
                    break;
                case MsrEventType.PaymentComplete:
                    LogMessage(MsrLogLevel.Trace, string.Format("{0}(): HostAuthorizationStatus is {1}", GetCurrentMethod(), _payop.PaymentState.HostAuthorizationStatus));
                    // When the host step is marked Complete (including the forced-accept path in
                    // AuthorizeOnline), the processor authorizes with store-and-forward allowed; a
                    // SAF_Pending answer is then offered to the POS as an offline referral.
                    if (_payop.PaymentState.HostAuthorizationStatus == HostAuthorizationStatus.Complete)
                    {
                        AuthorizeOffline(e, false);
                        if (_gatewayResponse.HostResponseData.AuthorizationResult == AuthorizationStatus.SAF_Pending)
                        {
                            CallForAuthorization(ReferralType.Offline, null, e, true);
                        }
                    }

                    // A referred chip transaction is approved offline directly when SafMode is
                    // Yes; otherwise the chip data goes to the processor and the POS is asked for
                    // a forced-offline referral.
                    if (SupportsOfflineChipApproval && e.ChipData != null && (_payop.PaymentState.HostAuthorizationStatus == HostAuthorizationStatus.Referred))
                    {
                        if (_paymentRequest.SafMode == StoreAndForwardMode.Yes)
                        {
                            AuthorizeOffline(e, forceOffline: true);
                        } 
                        else
                        {
                            var cse = FreewayAuthorizeProcessor.CreateCardSwipeEventsFromOperationEvent(_paymentStateData, _device, e);
                            _gateway.UpdateOfflineChipData(cse);
                            CallForAuthorization(ReferralType.Offline, null, e, forceOffline: true);
                        }
                    }
                    // Runs after any offline authorization above, so it sees the final
                    // _gatewayResponse.
                    HandlePaymentCompleteEvent(e);
                    break;
                case MsrEventType.OperationFailed:
                    LogMessage(MsrLogLevel.Error, string.Format("{0}(): Operation failed: {1}", GetCurrentMethod(), e.Result));
                    // A referred chip failure still asks the POS for an online referral unless
                    // SafMode is Yes; the failure handler then runs but ignores the event if the
                    // referral was approved.
                    if (SupportsOfflineChipApproval && _payop.PaymentState.HostAuthorizationStatus == HostAuthorizationStatus.Referred && e.ChipData != null &&
                        _paymentRequest.SafMode != StoreAndForwardMode.Yes)
                    {
                        CallForAuthorization(ReferralType.Referral, null, e, true);
                    }
                    HandleFailureEvent(e);
                    break;
                case MsrEventType.SignatureData:
                case MsrEventType.VerifySignature:
                    HandleSignatureEvent(e);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns a completed task when prompting is off; otherwise moves the blocking prompt onto
        /// the thread pool.
        /// </summary>
        protected Task PerformDccPromptingAsync(PaymentDriverPaymentOptions newPaymentOptions, MsrOperationEventArgs e)
        {
            if (!SupportsDccPrompting || !newPaymentOptions.EnableDCC)
                return Task.CompletedTask;

            return Task.Run(() => PerformDccPrompting(newPaymentOptions, e));
        }

        /// <summary>
        /// Any earlier DCC result is undone first: the amount is set back to the one from
        /// RunPaymentAsync and the DCC fields are cleared, so a repeated prompt starts from the
        /// same inputs.
        /// </summary>
        protected void PerformDccPrompting(PaymentDriverPaymentOptions newPaymentOptions, MsrOperationEventArgs e)
        {
            if (_beginPaymentOriginalAmount != null)
            {
                newPaymentOptions.Amount = _beginPaymentOriginalAmount;
                newPaymentOptions.DccCurrencyCode = null;
                newPaymentOptions.DccCurrencyScale = null;
                newPaymentOptions.DccExchangeRate = null;
                _dccReply = null;
            }

            var d = DCCHandlers.Get(_device, false, true);
            // The lookup decision is also told whether the card was entered manually.
            if (d.ShouldDoDccLookup(e, (newPaymentOptions.PaymentMode == PaymentMode.ManualEntry)))
            {
                if (d.ShowDCC(_gateway, _paymentStateData, e, newPaymentOptions.Amount))
                {
                    // Will return false if POS decides to ignore DCC with dccOptout or timeout
                    // But will return true if POS responds with optOut or optIn

                    DccPromptStyle dccPromptStyle = newPaymentOptions.IndustryType?.ToLower().Equals("hotel") ?? false ? DccPromptStyle.Lodging : DccPromptStyle.Retail;
                    // A null amount becomes 0; the style is Lodging only when IndustryType
                    // lowercases to "hotel", otherwise Retail, including when it is null.
                    var dccPromptRequest = new DccPromptRequest(newPaymentOptions.Amount.GetValueOrDefault(), dccPromptStyle, d.RateDetails);
                    d.ShowDccPrompt(newPaymentOptions, dccPromptRequest);
                }

                // Recorded whether or not a prompt was shown, and may be null; authorization and
                // the receipt both read it.
                _dccReply = d.RateDetails; // may be null

            }
        }

        /// <summary>
        /// In ProcessingPayment the options given at start stand unless DCC changes them. In
        /// PaymentReadingCard the stored options resume the read. In ReadingCard the device is
        /// interrupted and the card event completes the ReadCardAsync task, holding the device
        /// until RunPaymentAsync resumes it.
        /// </summary>
        protected virtual void HandleCardReadEvent(MsrOperationEventArgs e)
        {
            ICardReadEventCallbacks readcb = (ICardReadEventCallbacks)e.GetEventCallbacks();
            lock (OperationStateLock)
            {
                switch (CurrentState)
                {
                    case FlowState.ProcessingPayment:
                        if (SupportsDccPrompting && _paymentRequest.EnableDCC)
                        {
                            // Prompting blocks here while OperationStateLock is held.
                            PerformDccPrompting(_paymentRequest, e);
                            readcb.UpdatePaymentOptions(_paymentRequest);
                        }
                        break;
                    case FlowState.PaymentReadingCard:
                        LogMessage(MsrLogLevel.Trace, "HandleCardReadEvent: RunPayment already called, continuing immediately");
                        GotoState(FlowState.ProcessingPayment, nameof(HandleCardReadEvent));
                        if (SupportsDccPrompting && _paymentRequest.EnableDCC)
                        {
                            PerformDccPrompting(_newPaymentOptions, e);
                        }
                        readcb.UpdatePaymentOptions(_newPaymentOptions);
                        break;
                    case FlowState.ReadingCard:
                        LogMessage(MsrLogLevel.Trace, "HandleCardReadEvent: Interrupting CardRead event and completing Task object for ReadCardAsync");
                        GotoState(FlowState.WaitingForPayment, nameof(HandleCardReadEvent));
                        readcb.Interrupt();
                        _readcb = readcb;
                        _cardEventData = e;
                        var evt = MakePaymentCardEvent(e);
                        _readCardResult.SetResult(evt);
                        _readCardResult = null;
                        break;
                    default:
                        LogMessage(MsrLogLevel.Error, "HandleCardReadEvent: Got CardRead event in unexpected state {0}", CurrentStateName);
                        break;
                }

            }
        }

        /// <summary>
        /// Sets stuff in gatewayResponse etc; does not abort
        /// </summary>
        protected virtual void AuthorizeOffline(MsrOperationEventArgs e, bool forceOffline)
        {
            LogMessage(MsrLogLevel.Trace, "Transaction authorized by chip");

            var CardSwipeEvent = FreewayAuthorizeProcessor.CreateCardSwipeEventsFromOperationEvent(_paymentStateData, _device, e);
            var response = _gateway.Authorize(_paymentStateData, CardSwipeEvent, allowSaf: true, forceOffline: forceOffline);
            _gatewayResponse = response;
        }

        /// <summary>
        /// Passes the device callback, so a POS approval is sent back to the device through
        /// ProcessAuthResponse.
        /// </summary>
        private void DoReferralEventPOSSAF(ReferralType referralType, IAuthorizeEventCallbacks authcb, MsrOperationEventArgs e, HostResponseData hrd)
        {
            LogMessage(MsrLogLevel.Trace, "DoReferralProcessing(referralType={0})", referralType);
            CallForAuthorization(referralType, authcb, e);
        }

        /// <summary>
        /// The device receives the host response first; the POS is then asked with no device
        /// callback, so an approval marks _referralApproved and sets the signature state instead.
        /// </summary>
        private void DoReferralProcessing(ReferralType referralType, IAuthorizeEventCallbacks authcb, MsrOperationEventArgs e, HostResponseData hrd)
        {
            LogMessage(MsrLogLevel.Trace, "DoReferralProcessing(referralType={0})", referralType);
            authcb.ProcessAuthResponse(hrd);
            CallForAuthorization(referralType, null, e, false);
        }

        /// <summary>
        /// Blocks on the POS answer. A cancelled wait returns without recording anything. A
        /// decline, a mismatched answer or a failed offline approval returns leaving
        /// _gatewayResponse as it was. Only an approved response replaces it.
        /// </summary>
        private void CallForAuthorization(ReferralType referralType, IAuthorizeEventCallbacks referralCb, MsrOperationEventArgs e, bool forceOffline = false)
        {
            string posSAFData;
            // In PosStored mode the card data block is serialized and sent so that the POS can
            // store the payment itself.
            if (_paymentRequest.SafMode == StoreAndForwardMode.PosStored)
            {
                var CardSwipeEvent = FreewayAuthorizeProcessor.CreateCardSwipeEventsFromOperationEvent(_paymentStateData, _device, e);
                posSAFData = CardSwipeEvent.CardDataBlock.Serialize();
            }
            else
            {
                posSAFData = null;
            }

            Task<PaymentReferralResult> task = _pfcb.CallForAuthorizationAsync(
                new PaymentDriverEvent(referralType, e, posSAFData), _abortingFlow.Token);

            PaymentReferralResult referralResult;
            try
            {
                referralResult = task.GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                LogMessage(MsrLogLevel.Debug, "DoReferralProcessing: Operation canceled");
                return;
            }

            _paymentStateData.ReferralResult = referralResult;
            LogMessage(MsrLogLevel.Trace, "DoReferralProcessing: result = {0}, {1}", referralResult.Status, referralResult.ApprovalCode);

            if (referralResult.Status == PaymentReferralStatus.Declined)
            {
                return;
            }

            // These two cases can happen if the POS (incorrectly) calls back with "Approved" in the online case
            // instead of the expected "DeclineButIsAccepeted", then the client meant to approve the transaction
            // but in an offiline context.
            if (referralResult.Status == PaymentReferralStatus.ApproveOffline && referralType == ReferralType.Referral)
            {
                LogMessage(MsrLogLevel.Info, "DoReferralProcessing: POS responded to online call-for-auth with 'approve offline'; ignoring");
                return;
            }
            if (referralResult.Status == PaymentReferralStatus.PosStored && _paymentRequest.SafMode != StoreAndForwardMode.PosStored)
            {
                LogMessage(MsrLogLevel.Info, "DoReferralProcessing: POS responded to offline referral with 'posStored' when safMode was not 'P'; ignoring");
                return;
            }

            PaymentProcessorResponseData response;
            // A PosStored answer uses the POS-stored approval, with chip approval only if the
            // driver supports it; any other accepted answer uses ApproveOffline with forceOffline
            // passed through.
            if (referralResult.Status == PaymentReferralStatus.PosStored)
                response = _gateway.PosStoreApproveOffline(referralResult, useEmvChipApproval: SupportsOfflineChipApproval);
            else
                response = _gateway.ApproveOffline(referralResult, forceOffline);

            if (!response.IsApproved)
            {
                LogMessage(MsrLogLevel.Info, "DoVoiceAuthProcessing: POS said to approve offline, but we failed to submit the offline approval through");
                return;
            }
            if (referralCb != null)
            {
                if (SuppressSignature)
                {
                    response.HostResponseData.SuppressSignaturePrompt = true;
                }
                referralCb.ProcessAuthResponse(response.HostResponseData);
            }
            else
            {
                _referralApproved = true;

                // OperationCompleted/SignatureVerify event was processed before we got the referral
                // results; now we finish up the transaction
                _signatureEventState = e.SignatureRequired == true ? SignatureEventState.WaitingForSignature : SignatureEventState.AlreadyVerified;
            }
            _gatewayResponse = response;
        }

        /// <summary>
        /// True when the request asks for no signature or its signature format is none.
        /// </summary>
        protected bool SuppressSignature { get { return _paymentRequest.SuppressSignature || _paymentRequest.SignatureFormat == SignatureFormatType.none; } }

        protected virtual void HandleKeyExchangeEvent(MsrOperationEventArgs e)
        {
            var CardSwipeEvent = FreewayAuthorizeProcessor.CreateCardSwipeEventsFromOperationEvent(_paymentStateData, _device, e);
            IKeyExchangeEventCallbacks cb = e.GetEventCallbacks<IKeyExchangeEventCallbacks>();
            var response = _gateway.KeyExchange(_paymentStateData, CardSwipeEvent);
            // A null processor response hands null host data to LoadKeys.
            cb.LoadKeys(response?.HostResponseData);
        }

        /// <summary>
        /// Public for testing. Make final procedural decisions on an online authorization
        /// primarily focused on referrals.
        /// Note that Host Authorization events only happen in the online case.
        /// </summary>
        /// <param name="e">E.</param>
        protected virtual void AuthorizeOnline(MsrOperationEventArgs e)
        {
            // Any DCC rate chosen earlier is added to the card data before the processor sees it.
            var CardSwipeEvent = IncludeDccRate(FreewayAuthorizeProcessor.CreateCardSwipeEventsFromOperationEvent(_paymentStateData, _device, e));
            IAuthorizeEventCallbacks cb = e.GetEventCallbacks<IAuthorizeEventCallbacks>();
            // Chip data on a driver with offline chip approval forces the online path, which
            // disallows store-and-forward in the Authorize call below.
            bool forcedOnline = !string.IsNullOrEmpty(CardSwipeEvent.EmvData) && SupportsOfflineChipApproval;
            var response = _gateway.Authorize(_paymentStateData, CardSwipeEvent, !forcedOnline, false);
            _gatewayResponse = response;
            HostResponseData hrd = response.HostResponseData;
            // An unset EnableReferralEvent counts as enabled.
            if (hrd.EnableReferralEvent == null)
                hrd.EnableReferralEvent = true;
            // An offline decline outside SafMode Yes is offered to the POS with the device
            // callback. A POS decline turns off further referral events; a PosStored answer
            // returns here because the device was already answered inside the referral.
            if (!response.IsApproved && response.HostResponseData.IsOffline && _paymentRequest.SafMode != StoreAndForwardMode.Yes && !forcedOnline)
            {
                DoReferralEventPOSSAF(ReferralType.Offline, cb, e, hrd);
                if (_paymentStateData.ReferralResult.Status == PaymentReferralStatus.Declined
                    && hrd.EnableReferralEvent == true)
                {
                    hrd.EnableReferralEvent = false;
                }
                else if (_paymentStateData.ReferralResult.Status == PaymentReferralStatus.PosStored)
                {
                    // go into the approved sigcap case
                    return;
                }
            }

            // A forced-online chip transaction that reached no host is accepted locally, which
            // marks the host step Complete so PaymentComplete authorizes it offline. The exception
            // is SafMode Yes, where the store-and-forward rules must approve it or the result
            // becomes SAF_Pending.
            if (!response.IsApproved && forcedOnline && response.HostResponseData.IsOffline)
            {
                bool wantResends = false;
                if (_paymentRequest.SafMode == StoreAndForwardMode.Yes)
                {
                    //do the rules test based on the req and resp data
                    bool hasCashback = (e.CashBackAmount > 0);
                    // Any cash back amount above zero counts as cash back for the rules check.
                    var rules = new SafRules(_paymentRequest.ValidationMode, hasCashback);
                    var safResult = rules.ApproveOffline(new DpoiTransactionOffline(CardSwipeEvent, _paymentStateData), new SfcApprovalRules(), out string error);
                    wantResends = safResult == SafResponse.Approved || safResult == SafResponse.ApprovedWithoutCheck;
                }

                if (wantResends || _paymentRequest.SafMode != StoreAndForwardMode.Yes)
                {
                    // force8a00approvals is set only when the driver lacks offline chip approval.
                    hrd.SetAuthorizationResultFromFreewayData(true, "ACCEPT", "100", force8a00approvals: !SupportsOfflineChipApproval);
                    _payop.PaymentState.HostAuthorizationStatus = HostAuthorizationStatus.Complete;
                }
                else
                {
                    hrd.AuthorizationResult = AuthorizationStatus.SAF_Pending;
                }
            }
            // Covers unapproved online results on devices without a PIN pad. It runs only when the
            // POS was asked and answered Unspecified; a null ReferralResult compares unequal and
            // skips it.
            if (!response.IsApproved && !_device.IsFeatureSupported(MsrDeviceFeature.PinPad)
                && !hrd.IsApproved && !forcedOnline)
            {
                if (_paymentStateData.ReferralResult?.Status == PaymentReferralStatus.Unspecified)
                {
                    if (hrd.AuthorizationResult == AuthorizationStatus.SAF_Pending && hrd.EnableReferralEvent != false)
                    {
                        // Here if processing the authorization received a "Hold" response from the gateway
                        // with no reply from the POS, send ProcessAuthResponse a 'SAF_Pending' status
                        // The iPP device will go into the EMV tag 200 offline approval path based on this
                        // hostResponseData response. Need the EnableReferralEvent set to false to prevent another
                        // event to the POS
                        DoReferralProcessing(ReferralType.Offline, cb, e, hrd);
                        return;
                    }
                    else if (hrd.AuthorizationResult == AuthorizationStatus.Referral)
                    {
                        // Here if processing the authorization received a "Hold" response from the gateway
                        // with no reply from the POS, change the client behavior to trigger another
                        // CallForAuthorization event because of unexpected conditions, i.e. isOffline is false.
                        DoReferralProcessing(ReferralType.Referral, cb, e, hrd);
                        return;
                    }
                }
            }

            // Added for chip offline approval support
            if (SupportsOfflineChipApproval && hrd.AuthorizationResult == AuthorizationStatus.Referral)
            {
                DoReferralProcessing(ReferralType.Referral, cb, e, hrd);
                return;
            }

            if (SuppressSignature)
            {
                hrd.SuppressSignaturePrompt = true;
            }
            // The callback may already be completed by the referral at the top, in which case the
            // device is not answered twice.
            if (!cb.IsCompleted)
            {
                cb.ProcessAuthResponse(hrd);
            }
        }

        /// <summary>
        /// Takes no lock of its own; most callers hold OperationStateLock, but ReadCardAsync,
        /// SetStartPaymentOperationFailed and Abort call it without doing so.
        /// </summary>
        private void GotoState(FlowState newState, [CallerMemberName] string methodName = null)
        {
            LogMessage(MsrLogLevel.Trace, methodName + ": Transitioning from " + CurrentStateName + " to " + newState.ToString());
            __currentState = newState;
        }

        /// <summary>
        /// Ignored once PaymentComplete or a referral approval has fixed the outcome. In an active
        /// state the failure is turned into a decision, code and message, and the processor abort
        /// response becomes the current result, which RunOperation later delivers.
        /// </summary>
        protected virtual void HandleFailureEvent(MsrOperationEventArgs e)
        {
            if (_gotPaymentComplete)
            {
                LogMessage(MsrLogLevel.Debug, "Ignoring OperationFailed event received after PaymentComplete event");
                return;
            }
            if (_referralApproved)
            {
                LogMessage(MsrLogLevel.Debug, "Ignoring OperationFailed event received after offline approval");
                return;
            }

            lock (OperationStateLock)
            {
                var state = CurrentState;
                switch (state)
                {
                    case FlowState.ReadingCard:
                    case FlowState.WaitingForPayment:
                    case FlowState.PaymentReadingCard:
                    case FlowState.ProcessingPayment:
                        // Marking ReadFailed makes the later result go to ReadCardAsync and be
                        // kept for a subsequent RunPaymentAsync.
                        if (state == FlowState.ReadingCard)
                            GotoState(FlowState.ReadFailed, nameof(HandleFailureEvent));
                        var trsp = TranslateOperationFailure(new ResponseBase(), e);
                        _gatewayResponse = _gateway.Abort("error", trsp.Decision, trsp.ErrorCode, trsp.Message);
                        _gatewayResponseEvent = e;
                        break;
                    default:
                        LogMessage(MsrLogLevel.Error, "*ERROR* Got OperationFailed event in unexpected state ({0})", CurrentStateName);
                        break;
                }
            }

        }

        /// <summary>
        /// Chip results go to the processor follow-up unless the host step already completed. With
        /// signature data attached, verification runs now; when a signature is required but
        /// missing, the result waits for RunOperation. Otherwise the result is returned at once.
        /// </summary>
        private void HandlePaymentCompleteEvent(MsrOperationEventArgs e)
        {
            _gotPaymentComplete = true;
            _gatewayResponseEvent = e;

            LogMessage(MsrLogLevel.Trace, "{0}: Processing {1} with Result: {2}", GetCurrentMethod(), e.EventType, e.Result);

            if (e.ChipMode && _payop.PaymentState.HostAuthorizationStatus != HostAuthorizationStatus.Complete)
            {
                _gateway.UpdateFollowupMsrResults(e, SupportsOfflineChipApproval);
            }

            if (e.SigCapData != null)
            {
                // A verification run here submits an accepted signature itself. Only a signature
                // verified before this event is submitted here, unless the POS stored the payment.
                bool verifiedBefore = _signatureEventState == SignatureEventState.AlreadyVerified;
                // The signature check itself returns the result, since _gotPaymentComplete is
                // already set.
                HandleSignatureEvent(e);
                if (verifiedBefore && _paymentStateData.ReferralResult?.Status != PaymentReferralStatus.PosStored)
                {
                    var data = new SigCapDataEncoding308200().Encode(e.SigCapData);
                    _gateway.UpdateFollowupSigCap(Convert.ToBase64String(data));
                }
            }
            else if (_signatureEventState != SignatureEventState.AlreadyVerified
                && !_paymentRequest.SuppressSignature && e.SignatureRequired == true)
            {
                LogMessage(MsrLogLevel.Trace, "SignatureRequired is true, waiting for signature event from device");
                // The result is not returned here; RunOperation calls VerifySignatureIfRequired
                // after Run ends and then returns it.
                _signatureEventState = SignatureEventState.WaitingForSignature;
            }
            else
            {
                ReturnPaymentResult();
            }

        }

        /// Called when the MSR device determines a) we need a signature data event (for e.g. chip pins) or b) we need
        /// host approval/decline. Also called in the case of e.g. magswipe when the SigCapData gets delivered
        /// through OperationComplete, but the device still requires a separate SignatureVerify event.
        private void HandleSignatureEvent(MsrOperationEventArgs e)
        {
            // don't redo the signature verify operation if it's already been done
            if (_signatureEventState != SignatureEventState.AlreadyVerified)
            {
                // Devices whose callbacks can be interrupted are interrupted while the POS still
                // decides, so they do not block; other devices make this thread wait for
                // verification to finish.
                var cb = e.GetEventCallbacks();
                _gatewayResponseEvent = e;
                var task = HandleSignatureEventAsync(e);
                LogMessage(MsrLogLevel.Trace, "HandleSignatureData: task.IsCompleted = {0}, cb.CanInterrupt = {1}", task.IsCompleted, cb.CanInterrupt);

                if (cb.CanInterrupt)
                {
                    if (!task.IsCompleted)
                        cb.Interrupt();
                }
                else
                {
                    task.Wait();
                }
            }
            // If the PC device sends us a "signature verified" event before it tells us the operation
            // is over, run with it.
            if (_gotPaymentComplete)
                ReturnPaymentResult();
        }

        /// <summary>
        /// If verification ends without answering the device callback, for example after a
        /// cancellation, the callback is aborted so the device is not left waiting.
        /// </summary>
        private async Task HandleSignatureEventAsync(MsrOperationEventArgs e)
        {
            var cb = e.GetEventCallbacks();
            var sigcb = cb as IVerifySignatureEventCallbacks;
            try
            {
                await VerifySignatureAsync(e.SigCapData, sigcb);
            }
            finally
            {
                if (sigcb != null && sigcb.IsInProgress)
                {
                    // shouldn' happen, but calling abort becomes idempotent so we can call it
                    // without consequence
                    cb.Abort("HandleSignatureEventAsync malfunction detected");
                }
            }
        }

        /// <summary>
        /// The POS sees the current response and device event. Anything other than Accepted becomes
        /// an abort decline as the new result. The state is set to AlreadyVerified even on failure
        /// or cancellation, so verification is never retried.
        /// </summary>
        private async Task VerifySignatureAsync(ISigCapData signatureData, IVerifySignatureEventCallbacks sigcb)
        {
            try
            {
                var evt = new PaymentDriverEvent(signatureData, _gatewayResponse, _gatewayResponseEvent);
                FillPaymentOperationData(evt);

                SignatureResult result = await _pfcb.VerifySignatureAsync(evt, _abortingFlow.Token);
                sigcb?.SignatureVerified(result == SignatureResult.Accepted ? SignatureVerificationResult.Accept : SignatureVerificationResult.Decline);
                if (result != SignatureResult.Accepted)
                {
                    _gatewayResponse = _gateway.Abort("error", "R", "3151", "Signature not accepted");
                    _gatewayResponseEvent = null;
                }
                else if (signatureData != null) // not supposed to be happening in MagFlow, but that gateway will behave appropriately
                {
                    // Only submit the signature to the Gateway if it was not stored by the POS.
                    var status = _paymentStateData.ReferralResult?.Status;
                    // The signature goes to the processor unless the POS stored the payment.
                    bool sendFollowup = status == null || status != PaymentReferralStatus.PosStored;
                    if (sendFollowup)
                    {
                        // Encoded with SigCapDataEncoding308200 and sent as base64 text.
                        var data = new SigCapDataEncoding308200().Encode(signatureData);
                        _gateway.UpdateFollowupSigCap(Convert.ToBase64String(data));
                    }
                    
                }
            }
            finally
            {
                _signatureEventState = SignatureEventState.AlreadyVerified;
            }
        }

        private PaymentDriverEvent MakePaymentCardEvent(MsrOperationEventArgs e)
        {
            return new PaymentDriverEvent(PaymentDriverEventType.CardRead, e);
        }

        /// <summary>
        /// With no signature data the event still carries a signature entry, with format none.
        /// </summary>
        private TransactionEvent MakePaymentSignatureEvent(ISigCapData signatureData)
        {
            var td = new TransactionEventData();
            if (signatureData != null)
            {
                td.Signature = new SignatureEventData
                {
                    Signature = SignatureUtil.SerializeSignature(signatureData, _paymentRequest.SignatureFormat),
                    SignatureFormat = _paymentRequest.SignatureFormat
                };
            }
            else
            {
                td.Signature = new SignatureEventData { SignatureFormat = SignatureFormatType.none };
            }
            return new TransactionEvent(TransactionEventType.PaymentSignature, TransactionState.SignatureProcessing, td);
        }

        /// <summary>
        /// Returns the card data unchanged when there is no reply or no DCC info; otherwise copies
        /// the DCC fields and replaces a differing transaction amount with the reply's
        /// originalAmount.
        /// </summary>
        private CardSwipeEvents IncludeDccRate(CardSwipeEvents cse)
        {
            if (_dccReply == null)
                return cse;

            var dccInfo = _dccReply.GetDccInfo();
            if (dccInfo == null)
                return cse;

            cse.DccOption       = dccInfo.enabled;
            cse.DccAmount       = dccInfo.foreignAmount;
            cse.DccCurrency     = dccInfo.foreignCurrency;
            cse.DccRate         = dccInfo.exchangeRate;
            cse.DccHostData     = dccInfo.hostData;
            cse.DccMarginType   = _dccReply.marginType;
            if (cse.TransactionAmount != _dccReply.originalAmount)
            {
                cse.TransactionAmount = _dccReply.originalAmount;
            }

            return cse;
        }

        /// <summary>
        /// Wraps whatever response and event are current at the moment of the call.
        /// </summary>
        private void ReturnPaymentResult()
        {
            var result = new PaymentDriverEvent(_gatewayResponse, _gatewayResponseEvent);
            ReturnPaymentResult(result);
        }

        /// <summary>
        /// A pending ReadCardAsync task takes the result first. With no run task pending, the
        /// result is only kept in _readFailedEvent. Otherwise an approval sets _unackedApproval,
        /// receipt data is filled, and the completion source is taken atomically so a second caller
        /// cannot complete it.
        /// </summary>
        private Task<PaymentDriverEvent> ReturnPaymentResult(PaymentDriverEvent resultEvent)
        {
            if (_cardEventData != null)
                resultEvent.CardEventData = _cardEventData;

            if (_readCardResult != null)
            {
                return ReturnReadCardResult(resultEvent);
            }
            if (_runPaymentResult == null)
            {
                _readFailedEvent = resultEvent;
                return Task.FromResult(resultEvent);
            }

            _unackedApproval = (resultEvent.EventType == PaymentDriverEventType.PaymentApproved);
            FillPaymentOperationData(resultEvent);

            var task = Interlocked.Exchange(ref _runPaymentResult, null);
            task.SetResult(resultEvent);
            return task.Task;
        }

        /// <summary>
        /// Copies DCC, terminal action codes, card and language details onto the result's receipt
        /// data. Card mask and card type prefer the server reply, then the device state, then the
        /// payment state data.
        /// </summary>
        private void FillPaymentOperationData(PaymentDriverEvent resultEvent)
        {
            resultEvent.DccRateResponse = _dccReply;

            if (_payop != null)
            {
                var serverResponse = new ServerResponseData(resultEvent.PaymentResponseData.ResponseObject);

                resultEvent.ReceiptData.TACDenial = _payop.PaymentState.TACDenial;
                resultEvent.ReceiptData.TACOnline = _payop.PaymentState.TACOnline;
                resultEvent.ReceiptData.TACDefault = _payop.PaymentState.TACDefault;

                if (resultEvent.EventData?.CardType == "token")
                {
                    // For token cards with no mask from the server or the device, the receipt
                    // shows sixteen X characters.
                    resultEvent.ReceiptData.MaskedCard = serverResponse?.FCCReply?.MaskedCardNumber ?? _payop.PaymentState.PANMasked ?? new string('X', 16);
                    
                }
                else
                {
                    resultEvent.ReceiptData.MaskedCard = serverResponse?.FCCReply?.MaskedCardNumber ?? _payop.PaymentState.PANMasked ?? _paymentStateData.MaskedCardNumber;
                }

                //Freeway Card Type is the 2-letter code: VI, MC, etc.
                resultEvent.ReceiptData.FreewayCardType = serverResponse?.FCCReply?.CardType ?? _payop.PaymentState.FreewayCardType;

                // DCC receipt fields are filled only when the cardholder opted in.
                if (_dccReply != null && _dccReply.optedIn)
                {
                    resultEvent.ReceiptData.DccElected = _dccReply.optedIn;

                    // Parsed with the invariant culture, so "12.50" gives 12.50 whatever the
                    // machine's locale.
                    if (!string.IsNullOrEmpty(_dccReply.foreignAmount))
                        resultEvent.ReceiptData.ForeignAmount = decimal.Parse(_dccReply.foreignAmount, NumberStyles.Any, CultureInfo.InvariantCulture);

                    resultEvent.ReceiptData.ForeignCurrencyAlpha = _dccReply.foreignCurrencyAlpha;
                    resultEvent.ReceiptData.ExchangeRate = _dccReply.rate;
                    resultEvent.ReceiptData.Margin = _dccReply.margin;
                    resultEvent.ReceiptData.MarginType = _dccReply.marginType;

                    // This should never really fail to convert
                    if (ushort.TryParse(_dccReply.foreignCurrencyScale, out ushort foreignCurrencyScale))
                        resultEvent.ReceiptData.ForeignCurrencyScale = foreignCurrencyScale;

                    resultEvent.ReceiptData.DCCSource = _dccReply.rateSource;
                }
            }

            // Visa requires the language in the receipt.  It should be the language set in the device.
            resultEvent.ReceiptData.Language = _paymentStateData.Language;

            // Entry and fallback modes come from the payment state data updated by device events.
            resultEvent.ReceiptData.FreewayCardEntry = _paymentStateData.EntryMode;
            resultEvent.ReceiptData.FallbackMode = _paymentStateData.FallbackMode;
        }

        /// <summary>
        /// In ReadFailed the event is also kept for a later RunPaymentAsync; the read task is
        /// completed and cleared while the operation thread keeps running.
        /// </summary>
        private Task<PaymentDriverEvent> ReturnReadCardResult(PaymentDriverEvent evt)
        {
            if (CurrentState == FlowState.ReadFailed)
            {
                _readFailedEvent = evt;
            }
            // we're done here, but there's still more stuff going on in the operation thread.
            var result = _readCardResult.Task;
            _readCardResult.SetResult(evt);
            _readCardResult = null;
            return result;
        }

        /// <summary>
        /// Updates the device's display, allowing for specification of any combination of display elements for audio, visual
        /// and textual ads, as well as a message and language hint corresponding to the message. When adding new languages, it
        /// may be necessary to modify devices to support those new languages.
        /// 
        /// This does not need to be done during a payment, just before it. It just needs to get to the device in time to be value
        /// UIs. The payment driver will lose track of this setting as soon as a new operation is started
        /// </summary>
        /// <param name="displayData">Display data.</param>
        public void UpdateDisplay(UpdateDisplayOptions displayData)
        {
            // Needs a started operation, since _payop is null before StartPaymentOperation.
            _payop.UpdateDisplay(displayData);
        }

        /// <summary>
        /// Any state other than Complete or WaitingForDeviceIdle is aborted first, including an
        /// unacknowledged approval. The returned task finishes when RunOperation does, or is
        /// already complete if no operation ran.
        /// </summary>
        public Task EndAsync()
        {
            lock (OperationStateLock)
            {
                var state = CurrentState;
                if (state != FlowState.Complete && state != FlowState.WaitingForDeviceIdle)
                {
                    LogMessage(MsrLogLevel.Trace, "EndAsync called in state {0}, aborting", CurrentState);
                    Abort();
                }
            }

            return _runTask;
        }

        public void Abort()
        {
            LogMessage(MsrLogLevel.Trace, "Abort called in state {0}; abortInProgress = {1}", CurrentStateName, _abortingFlow.IsCancellationRequested);
            // Repeated calls do nothing after the first.
            if (_abortingFlow.IsCancellationRequested) return;

            // Cancelling first releases any POS referral or signature wait before the abort
            // response is recorded.
            _abortingFlow.Cancel();
            // Becomes the current result, replacing whatever response was there.
            _gatewayResponse = _gateway.Abort("error", "F", "3137", ResourceStrings.ResourceStrings.Aborted);
            _gatewayResponseEvent = null;

            var state = CurrentState;
            switch (state)
            {
                case FlowState.NotStarted:
                    /* matching SetStartPaymentOperationFailed(): waiting for an operation that never started */
                    _runTask = Task.Delay(0);
                    // The flow never started, so the completed _runTask set just above is what
                    // EndAsync returns.
                    GotoState(FlowState.Complete, nameof(Abort));
                    break;
                case FlowState.Complete:
                    // The result was already delivered; only the stored response changes.
                    LogMessage(MsrLogLevel.Trace, "Payment operation aborted after response returned, ensuring it's voided off...");
                    break;
                case FlowState.WaitingForApprovalAck:
                    // The device operation has already ended, so an unacknowledged approval just
                    // moves to Complete.
                    GotoState(FlowState.Complete, nameof(Abort));
                    break;
                default:
                    // Any other state asks the still-running device operation to abort.
                    _payop.Abort(ResourceStrings.ResourceStrings.AbortFlow_Called);
                    break;
            }
        }

        /// <summary>
        /// Sets the three error fields on the given response and returns the same object, so
        /// callers can return it directly.
        /// </summary>
        private static T FillErrorResponse<T>(T trsp, string decisionCode, string errorCode, string message) where T : ResponseBase
        {
            trsp.Decision = decisionCode;
            trsp.ErrorCode = errorCode;
            trsp.Message = message;
            return trsp;
        }

        /// <summary>
        /// Maps each device failure to a decision letter, error code and message; most messages are
        /// the result's enum name. Several results share one mapping, for example CardReadError and
        /// CardSwiped both give "R" and "3127". Success and any unlisted result fall through to the
        /// default.
        /// </summary>
        private T TranslateOperationFailure<T>(T trsp, MsrOperationEventArgs e) where T : ResponseBase
        {
            switch (e.Result.GetValueOrDefault())
            {
                case MsrOperationResult.BogusAmount:
                    return FillErrorResponse(trsp, "R", "3124", e.Result.Value.ToString());
                case MsrOperationResult.CapturingBogusSignature:
                    return FillErrorResponse(trsp, "R", "3125", e.Result.Value.ToString());
                case MsrOperationResult.CashBackError:
                    return FillErrorResponse(trsp, "R", "3126", e.Result.Value.ToString());
                case MsrOperationResult.CardReadError:
                case MsrOperationResult.CardSwiped:
                    return FillErrorResponse(trsp, "R", "3127", e.Result.Value.ToString());
                case MsrOperationResult.Cancelled:
                case MsrOperationResult.CardSwipeCancelled:
                    return FillErrorResponse(trsp, "R", "3128", e.Result.Value.ToString());
                case MsrOperationResult.CannotReadChip:
                    return FillErrorResponse(trsp, "E", "3129", e.Result.Value.ToString());
                case MsrOperationResult.ChipCardError:
                case MsrOperationResult.ChipEmpty:
                case MsrOperationResult.ChipError:
                case MsrOperationResult.CouldNotEstablishCommunications:
                    return FillErrorResponse(trsp, "R", "3121", e.Result.Value.ToString());
                case MsrOperationResult.DidNotCall:
                    return FillErrorResponse(trsp, "R", "3137", e.Result.Value.ToString());
                case MsrOperationResult.DuplicateTransaction:
                    return FillErrorResponse(trsp, "R", "3130", ResourceStrings.ResourceStrings.Please_Try_Again);
                case MsrOperationResult.HostDecline:
                    // HostDecline is logged as a warning and answered with the Declined resource
                    // text.
                    LogMessage(MsrLogLevel.Warn, "ERROR: HostDecline not translated correctly, returning default");
                    return FillErrorResponse(trsp, "R", "3138", ResourceStrings.ResourceStrings.Declined);
                case MsrOperationResult.ICCIOErrorOrNoResponse:
                    return FillErrorResponse(trsp, "F", "3131", e.Result.Value.ToString());
                case MsrOperationResult.Incomplete:
                case MsrOperationResult.IncompleteDecline:
                    return FillErrorResponse(trsp, "R", "3132", e.Result.Value.ToString());
                case MsrOperationResult.KeyNotLoaded:
                    return FillErrorResponse(trsp, "R", "3133", e.Result.Value.ToString());
                case MsrOperationResult.NoSignatureCaptured:
                    return FillErrorResponse(trsp, "R", "3134", ResourceStrings.ResourceStrings.Card_Removed_Prematurely);
                case MsrOperationResult.Success:
                default:
                    return FillErrorResponse(trsp, "R", "3135", e.Result.Value.ToString());
            }
        }
    }
}
