/*
 * Runs one card transaction against an MSR-library payment driver on behalf of a POS client.
 * BeginRead and BeginPayment check each request against a FlowState machine, start asynchronous
 * driver work and return at once. Continuations of that work turn driver results into
 * TransactionEvents and post them to a sequenced event manager, which the POS drains through
 * WaitForEvent. During authorization the driver calls back for referral or signature decisions;
 * each one parks a TaskCompletionSource until CompleteReferral, CompleteSignature, Abort or
 * EndAsync completes it. All of these share one lock object and the state fields below.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Freeway.Clients.SoapWebReference;
using MsrLib;
using MsrLib.Logging;
using WelsaLor.PoiDrivers;
using WelsaLor.ReceiptData;
using WelsaLor.ResourceStrings;
using WelsaLor.TransFlow.Events;
using WelsaLor.Util;
using WelsaLor.Utilities;
using PaymentResponseData = WelsaLor.TransFlow.Events.PaymentResponseData;
using ServerResponseData = WelsaLor.TransFlow.Events.ServerResponseData;

namespace WelsaLor.TransFlow
{
    /// <summary>
    /// Implements the driver callback interface as well as the flow engine, so the driver can call
    /// CallForAuthorizationAsync and VerifySignatureAsync on this instance while a payment runs.
    /// </summary>
    public class MsrLibPaymentFlowEngine : AlsaNiaFlowEngine, WelsaLor.PoiDrivers.AlsaNiaDriverCallbacks
    {
        /// <summary>
        /// Driver that performs the card read and the payment; it is built once by the virtual
        /// CreatePaymentEngine and is never replaced, only given a new processor.
        /// </summary>
        private readonly WelsaLor.PoiDrivers.MsrLibPaymentDriver _inner;
        /// <summary>
        /// Sequenced queue of events for the POS; GotoState toggles whether it accepts events, and
        /// CanStartSyncOperation reads that same flag.
        /// </summary>
        private readonly FlowEventManager<TransactionEvent> _eventMgr;
        private readonly IMsrLogger _logger;

        /// <summary>
        /// Exposes the lock object so subclasses can serialize with the public entry points and the
        /// driver continuations that lock it.
        /// </summary>
        protected object SyncRoot { get { return _syncRoot; } }
        /// <summary>
        /// Hands out the driver itself, so calls made through it do not go through SyncRoot.
        /// </summary>
        public PoiDrivers.MsrLibPaymentDriver _Debug_Inner => _inner;
        
        /// <summary>
        /// Normal path: NotStarted, then CardRead after BeginRead, then AuthorizationProcessing
        /// after BeginPayment, possibly detouring through ReferralProcessing or SignatureProcessing
        /// and back, and ending in PaymentApproved or OperationFailed.
        /// </summary>
        protected enum FlowState
        {
            NotStarted,
            CardRead,
            WaitingForRead,
            WaitingForPaymentCommand,
            AuthorizationProcessing,
            ReferralProcessing,
            SignatureProcessing,
            PaymentApproved,
            OperationFailed
        }

        /// <summary>
        /// Read once in the constructor and copied into every set of payment options built for this
        /// engine.
        /// </summary>
        private ValidationMode _validationMode;
        private FlowState _currentState;
        private readonly object _syncRoot = new object();

        /// <summary>
        /// Pending answer to the driver's referral callback. It is non-null only while a referral
        /// is awaited, and every path that completes it nulls it at once, because a second
        /// SetResult on the same TaskCompletionSource throws InvalidOperationException.
        /// </summary>
        private TaskCompletionSource<PaymentReferralResult> _referralEvent;
        /// <summary>
        /// Pending answer to the driver's signature callback, handled under the same
        /// complete-once-then-null rule as the referral source.
        /// </summary>
        private TaskCompletionSource<SignatureResult> _signatureEvent;

        /// <summary>
        /// Request accepted by the last successful BeginPayment; it stays null before that, and
        /// CVM, referral, signature and receipt code read it later.
        /// </summary>
        private BeginPaymentRequest _paymentRequest;
        /// <summary>
        /// Null until the first read or payment; BeginRead sets it from the read's payment mode,
        /// and BeginPayment sets it only if still null, then rejects any request of the opposite
        /// kind.
        /// </summary>
        private bool? _isRefund;
        /// <summary>
        /// Set by BeginRead for a Verify read; while true, BeginPayment accepts only a zero-amount
        /// Auth.
        /// </summary>
        private bool _isVerify;

        /// <summary>
        /// Signature captured in the signature callback, kept so the later approved result event
        /// can carry it.
        /// </summary>
        private SignatureEventData _approvalSignatureData;

        /// <summary>
        /// The logger is assigned first because GetValidationMode takes it. CreatePaymentEngine is
        /// virtual and is called here, so an override runs before any constructor body of a derived
        /// class.
        /// </summary>
        public MsrLibPaymentFlowEngine(int seqnumStart, IMsrDeviceInstance device, AlsaNiaProcessor gateway)
        {
            _logger = device.GetLogger();

            _eventMgr = new FlowEventManager<TransactionEvent>(seqnumStart);

            _inner = CreatePaymentEngine(device, gateway);

            _validationMode = ValidationModeHelper.GetValidationMode(_logger);
        }

        /// <summary>
        /// A null gateway is replaced by NullPaymentProcessor.Instance, which answers every
        /// authorization with an offline approval. Input tracing is on only when the setting is
        /// exactly "true", compared case-sensitively.
        /// </summary>
        protected virtual WelsaLor.PoiDrivers.MsrLibPaymentDriver CreatePaymentEngine(IMsrDeviceInstance device,  AlsaNiaProcessor gateway)
        {
            return new WelsaLor.PoiDrivers.MsrLibPaymentDriver(device, gateway ?? NullPaymentProcessor.Instance)
            {
                TraceInputEvents = ConfigurationManager.AppSettings["traceInputEvents"] == "true"
            };
        }

        /// <summary>
        /// True only when nothing is queued for the POS and a callback is still open, for example
        /// after the referral event has been taken and CompleteReferral has not yet been called.
        /// </summary>
        public bool IsBlockedByCallback
        {
            get
            {
                // Are we waiting for events from msrlib?
                if (_eventMgr.IsEventQueued)
                    return false;

                // Is no callback pending?
                if (ActiveCallback == PaymentFlowEngineCallback.None)
                    return false;

                // Not handling events from msrlib and a callback is pending -- blocked waiting for app
                return true;
            }
        }

        /// <summary>
        /// PaymentReferral or PaymentSignature while a callback waits for the POS, None once
        /// answered or after a normal end, PaymentComplete once a final result is delivered or
        /// EndAsync aborts.
        /// </summary>
        public PaymentFlowEngineCallback ActiveCallback { get; private set; }

        /// <summary>
        /// Forwards straight to the driver without taking SyncRoot.
        /// </summary>
        public void SetPaymentProcessor(AlsaNiaProcessor newGateway)
        {
            _inner.SetPaymentProcessor(newGateway);
        }

        public string CurrentStateName => CurrentState.ToString();

        protected FlowState CurrentState => _currentState;

        private enum EventRaising { Disabled, Enabled }

        /// <summary>
        /// Sets the event manager's enabled flag before the state itself. The caller's member name
        /// is logged automatically; WaitForEvent passes explicit labels instead. It takes no lock
        /// of its own.
        /// </summary>
        private void GotoState(FlowState newState, EventRaising eventRaising, [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            LogMessage(MsrLogLevel.Info, "{0}: Going from {1} to {2}, events are {3}", caller, CurrentStateName, newState.ToString(), eventRaising.ToString());

            _eventMgr.SetEventsEnabled(eventRaising == EventRaising.Enabled);
            _currentState = newState;
        }

        /// <summary>
        /// Options for a read: the card-read event is enabled so the driver reports the card before
        /// any payment, and the mode comes from TransType.
        /// </summary>
        protected virtual PaymentOptions GetPaymentOptions(BeginReadRequest request)
        {
            return new PaymentOptions
            {
                EnableCardReadEvent = true,
                ForcedEntryMode = request.ForcedEntryMode,
                ClearLinesOnStart = false,
                PaymentMode = GetPaymentMode(request.TransType)
            };
        }

        /// <summary>
        /// Builds driver options from the POS payment request; the card-read event is off unless
        /// DCC turns it on below.
        /// </summary>
        protected virtual PaymentDriverPaymentOptions GetPaymentOptions(BeginPaymentRequest request)
        {
            var paymentOptions = new PaymentDriverPaymentOptions
            {
                EnableCardReadEvent = false,
                PaymentMode = GetPaymentMode(request.TransMode, request.TenderAmount),
                Amount = request.TenderAmount,
                TenderAmount = request.TenderAmount,
                ForcedEntryMode = request.ForcedEntryMode,
                SignatureFormat = request.SignatureFormat,
                SuppressSignature = request.SuppressSignature,
                SafMode = request.SafMode,
                ClearLinesOnStart = false,
                IndustryType = request.Template?.POSRequest?.IndustryType,

                ValidationMode = _validationMode
            };

            // DCC applies only to Sale and Auth. Setting UseDCC to "N" changes the caller's own
            // POSRequest template, so the request later sent to the gateway does not ask for DCC
            // itself.
            if (request.TransMode == TransMode.Sale || request.TransMode == TransMode.Auth)
            {
                if (request.EnableDCC)
                {                    
                    paymentOptions.EnableDCC = true;
                    paymentOptions.EnableCardReadEvent = true;     // Need to get the card before we can start the DCC process

                    if (request.Template.POSRequest != null)
                    {
                        // we don't want the gateway to generate DCC request or process
                        request.Template.POSRequest.UseDCC = "N";
                    }
                }
            }


            // An empty or null CardType leaves ForceCardType at its default instead of forcing an
            // empty value.
            if (!String.IsNullOrEmpty(request.CardType))
            {
                paymentOptions.ForceCardType = request.CardType;
            }

            // Copies supplemental fields from the POS request into the options before the
            // entry-mode and cashback rules below adjust them.
            paymentOptions.FillRequestSupplementalData(request.Template.POSRequest);

            // R5 - Forced manual not supported so we need to use swiped
            if (string.IsNullOrEmpty(paymentOptions.ForcedEntryMode) && _inner.SupportsForcedCardSwipe)
            {
                // Runs only when no entry mode was forced and the driver supports forced swipe;
                // the lowercase comparison makes "GC" and "gc" match alike, while a null CardType
                // compares unequal.
                if (request.CardType?.ToLower() == "gc")
                {
                    paymentOptions.ForcedEntryMode = "swiped";  // Force Gift cards to be swiped always.  FCD-4930  (It is ok that this just applies to R5 readers)
                }
            }





            // Cashback rules, for example: PromptForCashback null and CashbackAmount null disables
            // cashback; PromptForCashback true with a verbal auth code disables it and logs a
            // warning; any RequestType other than Sale disables it regardless. CashbackAmount is
            // copied even when cashback ends up disabled.
            if (request.Template.POSRequest != null)
            {
                paymentOptions.DisableCashback = (request.Template.POSRequest.PromptForCashback != true && request.Template.POSRequest.CashbackAmount == null);
                if (!string.IsNullOrWhiteSpace(request.Template.POSRequest.VerbalAuthCode))
                {
                    if (request.Template.POSRequest.PromptForCashback.HasValue)
                    {
                        if (request.Template.POSRequest.PromptForCashback.Value)
                        {
                            paymentOptions.DisableCashback = true;
                            _logger.LogMessage(MsrLogLevel.Warning, ResourceStrings.ResourceStrings.Cashback_Prompt_Disabled_With_Verbal_Authorization);
                        }
                    }
                }
                paymentOptions.CashbackAmount = (request.Template.POSRequest.CashbackAmount);

                if (request.Template.POSRequest.RequestType != POSRequestType.Sale)
                {
                    paymentOptions.DisableCashback = true;
                }
            }
            return paymentOptions;
        }

        /// <summary>
        /// Completes any open callback as declined or rejected, so the driver's awaits resume, then
        /// aborts the driver. It returns early when the driver is already aborted, and leaves state
        /// unchanged; EndAsync later moves to OperationFailed.
        /// </summary>
        public void Abort()
        {
            lock (SyncRoot)
            {
                if (_inner.IsAborted)
                {
                    return;
                }

                if (_referralEvent != null)
                {
                    _referralEvent.SetResult(new PaymentReferralResult { Status = PaymentReferralStatus.Declined });
                    _referralEvent = null;
                }
                if (_signatureEvent != null)
                {
                    _signatureEvent.SetResult(SignatureResult.Rejected);
                    _signatureEvent = null;
                }

                // abort the msr lib task
                _inner.Abort();
            }
        }

        /// <summary>
        /// Allowed from NotStarted, paying directly, or CardRead, after a read; any other state
        /// gets error 3150. The checks run in order and the first failure returns an error without
        /// changing state, so the POS can retry with a corrected request.
        /// </summary>
        public BeginPaymentResponse BeginPayment(BeginPaymentRequest request)
        {
            lock (SyncRoot)
            {
                FlowState nextState;
                switch (CurrentState)
                {
                    case FlowState.NotStarted:
                        nextState = FlowState.AuthorizationProcessing;
                        break;

                    case FlowState.CardRead:
                        nextState = FlowState.AuthorizationProcessing;
                        break;

                    default:
                        LogMessage(MsrLogLevel.Warning, "POS called beginPayment in invalid state {0}", CurrentStateName);
                        return request.CreateErrorResponse<BeginPaymentResponse>(
                            "E",
                            "3150",
                            String.Format(ResourceStrings.ResourceStrings.Cannot_Begin_Payment_In_State,
                                CurrentStateName));
                }

                // Example: a read with TransType Refund leaves _isRefund true, so a following Sale
                // is rejected with 3154; a Refund with no prior read sets it true here.
                if (_isRefund == null)
                {
                    // first transaction request, set isRefund using the request.TransType
                    _isRefund = request.TransMode == TransMode.Refund;
                }

                // ensure this request matches the refund flag stored with the mode during BeginRead, if we got one
                if (_isRefund.Value && request.TransMode != TransMode.Refund)
                {
                    return request.CreateErrorResponse<BeginPaymentResponse>(
                        "E",
                        "3154",
                        ResourceStrings.ResourceStrings.Cannot_Follow_Refund_Card_Read_With_Payment);
                }

                if (!_isRefund.Value && request.TransMode == TransMode.Refund)
                {
                    return request.CreateErrorResponse<BeginPaymentResponse>(
                        "E",
                        "3154",
                        ResourceStrings.ResourceStrings.Cannot_Follow_Payment_Card_Read_With_Refund);
                }

                // After a Verify read only Auth is accepted, and only with a tender amount of
                // zero; decimal equality ignores scale, so 0m passes as well as 0.00m.
                if (_isVerify)
                {
                    if (request.TransMode != TransMode.Auth)
                    {
                        return request.CreateErrorResponse<BeginPaymentResponse>(
                            "E",
                            "3154",
                            ResourceStrings.ResourceStrings.Cannot_Follow_Verify_Card_Read_With_Payment);
                    }
                    else if (request.TenderAmount != 0.00m)
                    {
                        return request.CreateErrorResponse<BeginPaymentResponse>(
                            "E",
                            "3154",
                            ResourceStrings.ResourceStrings.Cannot_Follow_Verify_Card_Read_With_Non_Zero_Auth);
                    }
                }

                // A zero-amount Auth naming a card type must name credit, compared
                // case-insensitively: "debit" is rejected, "Credit" passes, and an empty CardType
                // is not checked.
                if (request.TransMode == TransMode.Auth
                    && request.TenderAmount == 0.00m
                    && !string.IsNullOrEmpty(request.CardType)
                    && !string.Equals(request.CardType, "credit", StringComparison.OrdinalIgnoreCase))
                {
                    return request.CreateErrorResponse<BeginPaymentResponse>(
                        "E",
                        "3154",
                        ResourceStrings.ResourceStrings.Zero_Amount_Auth_Requires_A_Credit_CardType);
                }

                // A null CashbackAmount makes the lifted > comparison false, so only a positive
                // amount on a non-Sale request is rejected.
                if (request.Template.POSRequest != null)
                {
                    if (request.Template.POSRequest.CashbackAmount > 0 && request.TransMode != TransMode.Sale)
                    {
                        return request.CreateErrorResponse<BeginPaymentResponse>(
                        "E",
                        "3154",
                        ResourceStrings.ResourceStrings.CashBack_Valid_In_Sale_Request_Only);
                    }
                }

                // Stored only after every check passes. Events are enabled before the driver
                // starts so that its first callback or result can be posted.
                _paymentRequest = request;
                GotoState(nextState, EventRaising.Enabled);

                // This instance is passed as the callback target, and a new
                // PosRequestPaymentProcessor wraps the POS request for this payment.
                // ExecuteSynchronously runs ProcessPaymentResult on the thread that completes the
                // driver task; that method takes SyncRoot itself.
                _inner.RunPaymentAsync(GetPaymentOptions(request), this, new PosRequestPaymentProcessor(request.Template.POSRequest, request.AlternateServerUrlKey, _logger))
                    .ContinueWith(ProcessPaymentResult, TaskContinuationOptions.ExecuteSynchronously);
                return request.CreateAcceptResponse<BeginPaymentResponse>();
            }
        }

        /// <summary>
        /// Reading Result rethrows a faulted driver task as an AggregateException inside this
        /// continuation. When Abort has run, the result is dropped because the abort path owns the
        /// outcome.
        /// </summary>
        private void ProcessPaymentResult(Task<PaymentDriverEvent> runPaymentTask)
        {
            lock (SyncRoot)
            {
                if (_inner.IsAborted)
                {
                    return;     // Abort() has already started handling this
                }

                var paymentResult = runPaymentTask.Result;
                PostCallbackEvent(ConvertPaymentDriverEvent(paymentResult));
            }
        }

        /// <summary>
        /// A read is only allowed as the first operation; any other state gets error 3150 and
        /// nothing starts.
        /// </summary>
        public BeginReadResponse BeginRead(BeginReadRequest request)
        {
            lock (SyncRoot)
            {
                if (CurrentState != FlowState.NotStarted)
                {
                    LogMessage(MsrLogLevel.Warning, "POS called beginRead in invalid state {0}", CurrentStateName);
                    return request.CreateErrorResponse<BeginReadResponse>(
                        "E",
                        "3150",
                        String.Format(ResourceStrings.ResourceStrings.Cannot_Begin_Read_In_State, CurrentStateName));
                }

                GotoState(FlowState.CardRead, EventRaising.Enabled);

                var options = GetPaymentOptions(request);
                // Example: a Refund read maps to Return, so _isRefund is true; a Verify read maps
                // to CardVerify, leaving _isRefund false and setting _isVerify.
                _isRefund = options.PaymentMode == PaymentMode.Return;
                _isVerify = request.TransType == TransType.Verify;

                // No continuation options are given here, so ProcessReadCardResult is scheduled
                // normally rather than run inline on the completing thread.
                _inner.ReadCardAsync(options)
                    .ContinueWith(ProcessReadCardResult);
                return request.CreateAcceptResponse<BeginReadResponse>();
            }
        }

        /// <summary>
        /// The read result is posted only while still in CardRead; once BeginPayment has moved on,
        /// the payment flow reports the card, and posting it here would interleave a stale read
        /// event.
        /// </summary>
        private void ProcessReadCardResult(Task<PaymentDriverEvent> readCardTask)
        {
            lock (SyncRoot)
            {
                if (_inner.IsAborted)
                {
                    return;     // Abort() has already started handling this
                }

                if (CurrentState != FlowState.CardRead)
                {
                    return;     // BeginPayment() has already started handling this
                }

                var cardReadData = readCardTask.Result;
                PostCallbackEvent(ConvertPaymentDriverEvent(cardReadData));
            }
        }

        /// <summary>
        /// In certification mode a CompatibilityCheck notification is posted ahead of every
        /// callback event, so the POS sees the pair in that order.
        /// </summary>
        private void PostCallbackEvent(TransactionEvent e)
        {
            if (CertificationMode)
            {
                _eventMgr.PostNotificationEvent(new TransactionEvent(TransactionEventType.CompatibilityCheck, new TransactionEventData()));
            }

            _eventMgr.PostCallbackEvent(e);
        }

        /// <summary>
        /// A missing ApprovedAmount becomes 0 in the result handed back to the driver.
        /// </summary>
        private PaymentReferralResult GetReferralResult(CompleteReferralRequest request)
        {
            return new PaymentReferralResult
            {
                Status = request.Result,
                ApprovalCode = request.ApprovalCode,
                ApprovedAmount = request.ApprovedAmount.GetValueOrDefault()
            };
        }

        /// <summary>
        /// Accepted only while a referral is awaited, else error 3150. The callback is cleared, the
        /// driver's pending referral task is completed with the POS decision, and the state returns
        /// to AuthorizationProcessing.
        /// </summary>
        public CompleteReferralResponse CompleteReferral(CompleteReferralRequest request)
        {
            lock (SyncRoot)
            {
                if (_currentState != FlowState.ReferralProcessing)
                {
                    LogMessage(MsrLogLevel.Warning, "POS called completeReferral in invalid state {0}", CurrentStateName);
                    return request.CreateErrorResponse<CompleteReferralResponse>(
                        "E",
                        "3150",
                        ResourceStrings.ResourceStrings.Invalid_State);
                }

                ActiveCallback = PaymentFlowEngineCallback.None;

                LogMessage(MsrLogLevel.Info, "Executing completeReferral processing");
                _referralEvent.SetResult(GetReferralResult(request));
                _referralEvent = null;

                GotoState(FlowState.AuthorizationProcessing, EventRaising.Enabled);
                return request.CreateAcceptResponse<CompleteReferralResponse>();
            }
        }

        /// <summary>
        /// Passes the POS decision through unchanged.
        /// </summary>
        private SignatureResult GetSignatureResult(CompleteSignatureRequest request)
        {
            return request.Result;
        }

        /// <summary>
        /// Same pattern as CompleteReferral: rejected outside SignatureProcessing, otherwise the
        /// driver's signature task receives the POS decision and authorization resumes.
        /// </summary>
        public CompleteSignatureResponse CompleteSignature(CompleteSignatureRequest request)
        {
            lock (SyncRoot)
            {
                if (_currentState != FlowState.SignatureProcessing)
                {
                    LogMessage(MsrLogLevel.Warning, "POS called completeSignature in invalid state {0}", CurrentStateName);
                    return request.CreateErrorResponse<CompleteSignatureResponse>(
                        "E",
                        "3150",
                        ResourceStrings.ResourceStrings.Invalid_State);
                }

                ActiveCallback = PaymentFlowEngineCallback.None;

                LogMessage(MsrLogLevel.Info, "Executing completeSignature processing");
                _signatureEvent.SetResult(GetSignatureResult(request));
                _signatureEvent = null;

                GotoState(FlowState.AuthorizationProcessing, EventRaising.Enabled);
                return request.CreateAcceptResponse<CompleteSignatureResponse>();
            }
        }

        /// <summary>
        /// Unlike Abort this always runs: it completes open callbacks as declined or rejected, and
        /// if no final result was reached it aborts the driver and ends in OperationFailed with
        /// events disabled. The returned task is the driver's own EndAsync.
        /// </summary>
        public Task EndAsync()
        {
            lock (SyncRoot)
            {
                if (_referralEvent != null)
                {
                    _referralEvent.SetResult(new PaymentReferralResult { Status = PaymentReferralStatus.Declined });
                    _referralEvent = null;
                }
                if (_signatureEvent != null)
                {
                    _signatureEvent.SetResult(SignatureResult.Rejected);
                    _signatureEvent = null;
                }

                if (CurrentState != FlowState.PaymentApproved && CurrentState != FlowState.OperationFailed)
                {
                    LogMessage(MsrLogLevel.Notice, "MsrLibPaymentFlowEngine.EndAsync called in state {0}, aborting", CurrentStateName);

                    _inner.Abort();

                    ActiveCallback = PaymentFlowEngineCallback.PaymentComplete;
                    GotoState(FlowState.OperationFailed, EventRaising.Disabled);
                }
                else
                {
                    ActiveCallback = PaymentFlowEngineCallback.None;
                }

                return _inner.EndAsync();
            }
        }

        /// <summary>
        /// Runs under SyncRoot from the driver callback. The state changes before the event is
        /// posted, so a POS that receives the event can call CompleteReferral and find
        /// ReferralProcessing.
        /// </summary>
        private void RaiseReferralEvent(PaymentDriverEvent referralData, TaskCompletionSource<PaymentReferralResult> referralEvent)
        {
            _referralEvent = referralEvent;
            ActiveCallback = PaymentFlowEngineCallback.PaymentReferral;
            GotoState(FlowState.ReferralProcessing, EventRaising.Enabled);

            PostCallbackEvent(MakePaymentReferralEvent(referralData));
        }

        /// <summary>
        /// Mirrors RaiseReferralEvent for signatures, leaving the engine in SignatureProcessing
        /// until CompleteSignature, Abort or EndAsync completes the source.
        /// </summary>
        private void RaiseSignatureEvent(PaymentDriverEvent signatureData, TaskCompletionSource<SignatureResult> signatureEvent)
        {
            _signatureEvent = signatureEvent;
            ActiveCallback = PaymentFlowEngineCallback.PaymentSignature;
            GotoState(FlowState.SignatureProcessing, EventRaising.Enabled);

            PostCallbackEvent(MakePaymentSignatureEvent(signatureData));
        }

        /// <summary>
        /// A referral is honored only during AuthorizationProcessing. In any other state the
        /// returned task is already cancelled, so a driver awaiting it gets an
        /// OperationCanceledException instead of waiting for a POS answer that cannot come.
        /// </summary>
        Task<PaymentReferralResult> PoiDrivers.AlsaNiaDriverCallbacks.CallForAuthorizationAsync(PaymentDriverEvent referralData, CancellationToken cancellationToken)
        {
            lock (SyncRoot)
            {
                LogMessage(MsrLogLevel.Debug, "Got CallForAuthorization in state {0}", CurrentStateName);
                var referralEvent = new TaskCompletionSource<PaymentReferralResult>();

                if (_currentState == FlowState.AuthorizationProcessing)
                {
                    RaiseReferralEvent(referralData, referralEvent);
                }
                else
                {
                    referralEvent.SetCanceled();
                }

                return referralEvent.Task;
            }
        }

        /// <summary>
        /// Same gating as the referral callback; outside AuthorizationProcessing the driver gets a
        /// cancelled signature task.
        /// </summary>
        Task<SignatureResult> PoiDrivers.AlsaNiaDriverCallbacks.VerifySignatureAsync(PaymentDriverEvent verifySignatureData, CancellationToken cancellationToken)
        {
            lock (SyncRoot)
            {
                LogMessage(MsrLogLevel.Debug, "Got VerifySignature in state {0}", CurrentStateName);
                var signatureEvent = new TaskCompletionSource<SignatureResult>();

                if (_currentState == FlowState.AuthorizationProcessing)
                {
                    RaiseSignatureEvent(verifySignatureData, signatureEvent);
                }
                else
                {
                    signatureEvent.SetCanceled();
                }

                return signatureEvent.Task;
            }
        }

        protected void LogMessage(MsrLogLevel level, string message)
        {
            _logger.LogMessage(level, message);
        }

        protected void LogMessage(MsrLogLevel level, string format, params object[] args)
        {
            _logger.LogMessage(level, format, args);
        }

        /// <summary>
        /// Maps read types to driver modes; any type not listed becomes Unspecified.
        /// </summary>
        private PaymentMode GetPaymentMode(TransType type)
        {
            switch (type)
            {
                case TransType.Payment:
                    return PaymentMode.Purchase;

                case TransType.Refund:
                    return PaymentMode.Return;

                case TransType.Verify:
                    return PaymentMode.CardVerify;

                default:
                    return PaymentMode.Unspecified;
            }
        }

        /// <summary>
        /// Example: Auth for 0.00 becomes CardVerify, Auth for 10.00 becomes Purchase; Sale and
        /// Refund ignore the amount.
        /// </summary>
        private PaymentMode GetPaymentMode(TransMode mode, decimal tenderAmount)
        {
            switch (mode)
            {
                case TransMode.Auth:
                    return (tenderAmount == 0.00m) ? PaymentMode.CardVerify : PaymentMode.Purchase;

                case TransMode.Sale:
                    return PaymentMode.Purchase;

                case TransMode.Refund:
                    return PaymentMode.Return;

                default:
                    return PaymentMode.Unspecified;
            }
        }


        /// <summary>
        /// Approved and declined events share one builder. Any other driver event type throws
        /// NotImplementedException, which inside a continuation faults that continuation's task.
        /// </summary>
        private TransactionEvent ConvertPaymentDriverEvent(PoiDrivers.PaymentDriverEvent e)
        {
            var eventData = new TransactionEventData();

            switch (e.EventType)
            {
                case PaymentDriverEventType.CardRead:
                    return MakePaymentCardEvent(e);

                case PaymentDriverEventType.PaymentApproved:
                case PaymentDriverEventType.PaymentDeclined:
                    return MakePaymentResultEvent(e);

                case PaymentDriverEventType.Referral:
                    return MakePaymentReferralEvent(e);

                case PaymentDriverEventType.VerifySignature:
                    return MakePaymentSignatureEvent(e);

                default:
                    throw new NotImplementedException("Not implemented: event type " + e.EventType.ToString());
            }
        }

        /// <summary>
        /// Rules are checked in order and the first match wins. Examples: a consumer-device
        /// verification is returned alone; PinVerified true with SignatureRequired false gives Pin;
        /// both flags true gives Pin combined with Signature; a decline with no verified PIN and no
        /// signature flag gives Unknown.
        /// </summary>
        private PaymentCvm GetPaymentCvm(MsrLib.MsrOperationEventArgs msrlibData)
        {
            if (msrlibData.ConsumerDeviceVerified == true)
            {
                return PaymentCvm.ConsumerDevice;
            }

            // Handle Visa's Pin/Sig behavior
            if (msrlibData.PinVerified != true && msrlibData.SignatureRequired == null && msrlibData.EventType == MsrEventType.PaymentDeclined)
            {
                return PaymentCvm.Unknown;
            }

            // Both flags are known here, so the result is built by OR-ing flag values, and a
            // captured signature counts even when SignatureRequired is false.
            if (msrlibData.PinVerified != null && msrlibData.SignatureRequired != null)
            {
                var cvm = PaymentCvm.None;
                if (msrlibData.PinVerified == true)
                {
                    cvm |= PaymentCvm.Pin;
                }
                if (msrlibData.SignatureRequired == true || msrlibData.SigCapData != null)
                {
                    cvm |= PaymentCvm.Signature;
                }
                return cvm;
            }

            // Only one flag is known past this point; a verified PIN takes precedence over a
            // signature indication.
            if (msrlibData.PinVerified == true)
            {
                return PaymentCvm.Pin;
            }

            if (msrlibData.SignatureRequired == true || msrlibData.SigCapData != null)
            {
                // Signature is reported only when the request explicitly did not suppress it; with
                // no stored request, null == false is false, so the result is None.
                return _paymentRequest?.SuppressSignature == false ? PaymentCvm.Signature : PaymentCvm.None;
            }
            return PaymentCvm.None;
        }

        /// <summary>
        /// Without driver event data no CVM can be derived, so Unknown is returned rather than
        /// None.
        /// </summary>
        private PaymentCvm GetPaymentCvm(PoiDrivers.PaymentDriverEvent evt)
        {
            var msrData = evt.EventData;
            if (msrData == null)
            {
                return PaymentCvm.Unknown;
            }

            return GetPaymentCvm(msrData);
        }

        private TransactionEvent MakePaymentResultEvent(PoiDrivers.PaymentDriverEvent evt)
        {
            TransactionEventType eventType;
            var eventData = GetPaymentResultData(evt, out eventType);
            return new TransactionEvent(eventType, eventData);
        }

        /// <summary>
        /// Shared by result events and signature events: VerifySignature is treated like approval,
        /// so a signature event carries approval-shaped data with card details and the stored
        /// signature. For declines the status name is the driver result text, or "Declined" when
        /// there is none.
        /// </summary>
        private TransactionEventData GetPaymentResultData(PoiDrivers.PaymentDriverEvent evt, out TransactionEventType eventType)
        {
            var eventData = new TransactionEventData();

            string msrResult;
            MsrLib.MsrOperationEventArgs cardEventData;

            if (evt.EventType == PaymentDriverEventType.PaymentApproved || evt.EventType == PaymentDriverEventType.VerifySignature)
            {
                eventData.Card = MakeCardEventData(evt.CardEventData ?? evt.EventData);
                eventType = TransactionEventType.PaymentApproved;
                eventData.Signature = _approvalSignatureData;
                msrResult = "Success";
            }
            else
            {
                eventType = TransactionEventType.PaymentDeclined;
                msrResult = evt.EventData?.Result?.ToString() ?? "Declined";
            }

            cardEventData = evt.CardEventData ?? evt.EventData;

            // When otuEntryMode is configured and the card is an otutoken token, that entry mode
            // replaces the one on the card event and on the receipt data.
            var entryMode = ConfigurationManager.AppSettings["otuEntryMode"];
            if (!string.IsNullOrEmpty(entryMode))
            {
                if (!string.IsNullOrEmpty(evt.CardEventData?.TokenType) && cardEventData.TokenType == "otutoken")
                {
                    if (eventData?.Card != null)
                    {
                        eventData.Card.EntryMode = entryMode;
                    }

                    evt.ReceiptData.FreewayCardEntry = entryMode;
                }
            }

            // The server response wrapper is built from the driver's response object, which may be
            // null; the branches below test its replies with null-conditional access.
            eventData.PaymentResponse = new PaymentResponseData();
            eventData.PaymentResponse.Language = evt.ReceiptData.Language;
            eventData.PaymentResponse.CardType = evt?.ReceiptData?.FreewayCardType;
            eventData.PaymentResponse.Cvm = GetPaymentCvm(evt);
            eventData.PaymentResponse.ServerResponse = new ServerResponseData(evt?.PaymentResponseData?.ResponseObject);
            eventData.PaymentResponse.StatusName = msrResult;
            eventData.PaymentResponse.StatusMessage = evt?.EventData?.ErrorMessage;

            cardEventData = evt.CardEventData ?? evt.EventData;

            // The status code comes from the first source present: the FCC reply's ErrorCode, then
            // the Freeway reply's reasonCode, then a lane code derived from the driver result.
            if (eventData.PaymentResponse.ServerResponse?.FCCReply != null)
            {
                POSResponse reply = eventData.PaymentResponse.ServerResponse.FCCReply;
                eventData.PaymentResponse.StatusCode = reply.ErrorCode;

                // A failure while building the receipt is logged and leaves ReceiptText null; the
                // result event is still produced.
                try
                {
                    eventData.PaymentResponse.ReceiptText = GenerateReceiptText(new DirectPoiReceiptFormat(_paymentRequest), _paymentRequest.Template.POSRequest, reply, evt);
                }
                catch (Exception e)
                {
                    _logger.LogMessage(MsrLogLevel.Error, "Cannot generate receipt:");
                    _logger.LogMessage(MsrLogLevel.Error, e.ToString());
                }
                

                // For otutoken tokens the card data from the device is the token, so BIN and
                // masked PAN come from the server reply; for example "123456XXXXXX7890" gives the
                // BIN "123456".
                if (eventData.Card != null && cardEventData.CardType == "token" && !string.IsNullOrEmpty(cardEventData.TokenType) &&
                    cardEventData.TokenType.ToLower().Equals("otutoken"))
                {
                    eventData.Card.Bin = reply.MaskedCardNumber?.Substring(0, 6);
                    eventData.Card.PanMasked = reply.MaskedCardNumber;
                }
            }
            else if (eventData?.PaymentResponse.ServerResponse?.FreewayReply != null)
            {
                ReplyMessage reply = eventData.PaymentResponse.ServerResponse.FreewayReply;
                eventData.PaymentResponse.StatusCode = reply.reasonCode;

                if (eventData.Card != null && cardEventData.CardType == "token" && !string.IsNullOrEmpty(cardEventData.TokenType) &&
                    cardEventData.TokenType.ToLower().Equals("otutoken"))
                {
                    eventData.Card.Bin = reply.tokenInformation.accountNumberMasked.Substring(0, 6);
                    eventData.Card.PanMasked = reply.tokenInformation.accountNumberMasked;
                }
            }
            else
            {
                eventData.PaymentResponse.StatusCode = GetLaneErrorCode(evt.EventData?.Result);
            }




            // DCC details are copied field by field only when the driver obtained a rate response.
            if (evt?.DccRateResponse != null)
            {
                eventData.PaymentResponse.DccResults = new DccResponseData();
                eventData.PaymentResponse.DccResults.Accepted = evt.DccRateResponse.optedIn;
                eventData.PaymentResponse.DccResults.ExchangeRate = evt.DccRateResponse.rate;
                eventData.PaymentResponse.DccResults.RateLifetime = evt.DccRateResponse.rateLifetime;
                eventData.PaymentResponse.DccResults.RateSource = evt.DccRateResponse.rateSource;
                eventData.PaymentResponse.DccResults.Margin = evt.DccRateResponse.margin;
                eventData.PaymentResponse.DccResults.ForeignAmount = evt.DccRateResponse.foreignAmount;
                eventData.PaymentResponse.DccResults.ForeignCurrency = evt.DccRateResponse.foreignCurrency;
                eventData.PaymentResponse.DccResults.ForeignCurrencyAlpha = evt.DccRateResponse.foreignCurrencyAlpha;
                eventData.PaymentResponse.DccResults.ForeignCurrencyScale = evt.DccRateResponse.foreignCurrencyScale;
            }
            return eventData;
        }

        /// <summary>
        /// A null input gives null, so approved events without card data carry no Card.
        /// </summary>
        private CardEventData MakeCardEventData(MsrOperationEventArgs e)
        {
            if (e == null)
            {
                return null;
            }

            var cardEvent = new CardEventData();
            cardEvent.Aid = e.ChipData?.GetStringValue(0x84);       // EmvTag.ApplicationIdentifierCard (0x84)
            cardEvent.EntryMode = e.EntryMode;

            // Set fallback card entry mode if fallback swipe was detected
            if (e.FallbackReason != FallbackMode.NoFallback)
            {
                cardEvent.EntryMode = "fswipe";
            }

            cardEvent.NameOnCard = e.NameOnCard;
            cardEvent.Track1 = e.GetTrack1String();
            cardEvent.Track2 = e.GetTrack2String();
            cardEvent.Track3 = e.Track3;
            cardEvent.Track1Masked = e.Track1Masked;
            cardEvent.Track2Masked = e.Track2Masked;
            cardEvent.Encrypted = e.Encrypted;
            // The BIN is the first six characters of masked track 2, or of clear track 2 when no
            // masked form exists; it stays null when neither is present.
            cardEvent.Bin = (e.Track2Masked ?? cardEvent.Track2)?.Substring(0, 6);
            try
            {
                // The mask keeps the first 6 and last 4 digits with 'X' fill; any exception is
                // swallowed and PanMasked stays null.
                cardEvent.PanMasked = e.GetMaskedPan(6, 4, 'X');
            }
            catch { }

            return cardEvent;
        }

        /// <summary>
        /// Three outcomes: captured data is serialized in the request's signature format; with no
        /// data and force set, a placeholder with format none is returned; otherwise null.
        /// </summary>
        private SignatureEventData GetSignatureEventData(MsrLib.ISigCapData sigData, bool force)
        {
            if (sigData != null)
            {
                return new SignatureEventData
                {
                    Signature = SignatureUtil.SerializeSignature(sigData, _paymentRequest.SignatureFormat),
                    SignatureFormat = _paymentRequest.SignatureFormat
                };
            }
            else if (force)
            {
                return new SignatureEventData
                {
                    SignatureFormat = SignatureFormatType.none
                };
            }

            return null;
        }

        /// <summary>
        /// Wraps the card details from the read so the POS learns the card before the payment
        /// completes.
        /// </summary>
        private TransactionEvent MakePaymentCardEvent(PoiDrivers.PaymentDriverEvent evt)
        {
            var msrLibEventArgs = evt.EventData;

            var cardEvent = MakeCardEventData(msrLibEventArgs);

            var eventData = new TransactionEventData
            {
                Card = cardEvent
            };

            return new TransactionEvent(TransactionEventType.PaymentCard, eventData);
        }

        /// <summary>
        /// GetPaymentResultData first attaches the previously stored signature, and the following
        /// assignment replaces it with this event's signature. Because force is true the result is
        /// never null; a real capture is also kept for the later approval event, a placeholder is
        /// not.
        /// </summary>
        private TransactionEvent MakePaymentSignatureEvent(PoiDrivers.PaymentDriverEvent evt)
        {
            TransactionEventType eventType;
            
            var eventData = GetPaymentResultData(evt, out eventType);

            // Synchronous mode, collect with result
            
            var sig = (eventData.Signature = GetSignatureEventData(evt.SignatureData, true));

            // Only save the signature if one was collected
            if (sig.SignatureFormat != SignatureFormatType.none)
            {
                _approvalSignatureData = sig;
            }
            return new TransactionEvent(TransactionEventType.PaymentSignature, eventData);
        }

        /// <summary>
        /// The amount starts at the request's tender amount and is replaced by the driver's
        /// transaction amount whenever driver event data is present; refEventData and referralData
        /// are the same object.
        /// </summary>
        private TransactionEvent MakePaymentReferralEvent(PoiDrivers.PaymentDriverEvent evt)
        {
            var eventData = new TransactionEventData();
            ReferralEventData refEventData;

            var referralData = new ReferralEventData
            {
                Type = evt.ReferralType,
                PaymentAmount = _paymentRequest.TenderAmount,
            };

            eventData.Referral = referralData;

            refEventData = referralData;
            var msrLibEventArgs = evt.EventData;
            if (msrLibEventArgs != null)
            {
                refEventData.PaymentAmount = msrLibEventArgs.TransactionAmount.Value;
                refEventData.TerminalVerificationResults = msrLibEventArgs.ChipData?.GetStringValue(0x95);
            }

            // The serialized card data block is exposed only when the POS itself stores and
            // forwards the transaction.
            if (_paymentRequest.SafMode == StoreAndForwardMode.PosStored)
            {
                refEventData.CardDataBlock = evt.SerializedCardDataBlock;
            }

            return new TransactionEvent(TransactionEventType.PaymentReferral, eventData);
        }

        /// <summary>
        /// Nothing here holds an unmanaged resource; the driver's lifetime ends through EndAsync.
        /// </summary>
        public void Dispose()
        {
            // There is nothing to dispose of.
        }

        /// <summary>
        /// Delegates to the event manager's PrepareForWait for waitSeqNum, which returns the last
        /// posted event and its sequence number through the out parameters.
        /// </summary>
        public bool CheckRetransmitEvent(int waitSeqNum, out TransactionEvent lastEvent, out int lastEventSeqNum)
        {
            return _eventMgr.PrepareForWait(waitSeqNum, out lastEvent, out lastEventSeqNum);
        }

        /// <summary>
        /// The wait runs outside SyncRoot so that blocking here does not stall driver callbacks or
        /// continuations. Delivering the final approved or declined event moves to a terminal state
        /// with events disabled, which also makes CanStartSyncOperation true.
        /// </summary>
        public bool WaitForEvent(int timeout, CancellationToken cancelToken, out TransactionEvent nextEvent, out int nextEventSeqnum)
        {
            var moreEvents = _eventMgr.Wait(timeout, cancelToken, out nextEvent, out nextEventSeqnum);
            if (nextEvent != null)
            {
                if (nextEvent.EventType == TransactionEventType.PaymentApproved)
                {
                    // Approval is acknowledged to the driver under the lock, and only once the POS
                    // has actually been handed the approved event.
                    lock (SyncRoot)
                    {
                        _inner.AcknowledgeApproval();
                    }

                    ActiveCallback = PaymentFlowEngineCallback.PaymentComplete;
                    GotoState(FlowState.PaymentApproved, EventRaising.Disabled, "WaitForEvent_returned_PaymentApproved");
                }
                else if (nextEvent.EventType == TransactionEventType.PaymentDeclined)
                {
                    ActiveCallback = PaymentFlowEngineCallback.PaymentComplete;
                    GotoState(FlowState.OperationFailed, EventRaising.Disabled, "WaitForEvent_returned_PaymentDeclined");
                }
            }

            return moreEvents;
        }

        /// <summary>
        /// Several results share a code, for example DialError and NetworkError both give 3128,
        /// while Invalid and MsrError give 3132. A null result, Unknown, and any value not listed
        /// all give 3135.
        /// </summary>
        private static string GetLaneErrorCode(MsrOperationResult? result)
        {
            if (result != null)
            {
                switch (result)
                {
                    case MsrOperationResult.Timeout:
                        return "3124";

                    case MsrOperationResult.CmdTimeout:
                        return "3125";

                    case MsrOperationResult.UserTimeout:
                        return "3126";

                    case MsrOperationResult.SystemError:
                    case MsrOperationResult.RemoteSystemError:
                        return "3127";

                    case MsrOperationResult.DialError:
                    case MsrOperationResult.NetworkError:
                        return "3128";

                    case MsrOperationResult.ProtocolError:
                        return "3129";

                    case MsrOperationResult.NotSupported:
                    case MsrOperationResult.InvalidOperation:
                    case MsrOperationResult.InvalidCommand:
                    case MsrOperationResult.InvalidInformation:
                        return "3121";

                    case MsrOperationResult.DevicePlugged:
                        return "3137";

                    case MsrOperationResult.CardError:
                        return "3130";

                    case MsrOperationResult.CardRemoved:
                        return "3138";

                    case MsrOperationResult.CardBlocked:
                        return "3131";

                    case MsrOperationResult.Invalid:        // Fall through to Error
                    case MsrOperationResult.MsrError:
                        return "3132";

                    case MsrOperationResult.AlreadyInProgress:
                        return "3133";

                    case MsrOperationResult.Cancelled:
                        return "3134";

                    case MsrOperationResult.Unknown:        // Fall through to Error
                    default:
                        return "3135";
                }
            }
            else
            {
                return "3135";
            }
        }

        public void UpdateDisplay(UpdateDisplayOptions dispop)
        {
            _inner.UpdateDisplay(dispop);
        }

        /// <summary>
        /// True whenever the last GotoState disabled events, as after a final result is delivered
        /// or EndAsync aborts.
        /// </summary>
        public bool CanStartSyncOperation => !_eventMgr.AreEventsEnabled;

        /// <summary>
        /// Read from configuration on each access and compared case-insensitively, so "TRUE" also
        /// enables it.
        /// </summary>
        private bool CertificationMode => "true".Equals(ConfigurationManager.AppSettings["certificationMode"], StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A driver result of InvalidInformation produces no receipt. Otherwise the format supplies
        /// both the response formatter and the receipt formatter that render the assembled data.
        /// </summary>
        protected string GenerateReceiptText(IReceiptFormatProvider format, POSRequest preq, POSResponse prsp, PaymentDriverEvent evt)
        {
            if (evt.EventData?.Result == MsrOperationResult.InvalidInformation)
            {
                return null;
            }

            var settings = new DirectPoiReceiptSettings();
            return format.GetReceiptResponseFormatter(settings, _logger)
                .GenerateReceiptText(format.GetReceiptFormatter(), GenerateReceiptData(preq, prsp, evt, settings));
        }

        /// <summary>
        /// Fills the driver's ReceiptData object in place and may also set IssuerName on the server
        /// response. Driver event data is preferred over card event data as the source of card
        /// details.
        /// </summary>
        private ReceiptData.ReceiptData GenerateReceiptData(POSRequest preq, POSResponse prsp, PaymentDriverEvent evt, DirectPoiReceiptSettings settings)
        {
            var e = evt.EventData ?? evt.CardEventData;
            var data = evt.ReceiptData;
            data.IsCallIssuer = prsp.ErrorCode == "201";            // ReceiptData.CallIssuer
            data.TransactionType = GetTransactionTypeFromTransMode(_paymentRequest.TransMode);
            data.TransactionMode = GetTransactionModeFromTransMode(_paymentRequest.TransMode);
            data.ApprovalCode = prsp.ApprovalCode;
            data.ReconciliationId = prsp.ReconciliationId;     // ReferenceNumber
            data.AccountBalance = prsp.AccountBalance;

            // For scanned entry the card type itself is printed as the issuer; other entry modes
            // look the issuer name up from the settings and the masked card.
            if (e?.EntryMode == "scanned") //If we get the barcode we only print the wording "AMAZON PAY" 
            {
                data.CardIssuer = data.FreewayCardType;
            }
            else
            {
                data.CardIssuer = ReceiptUtil.GetIssuerName(settings, data.FreewayCardType, data.MaskedCard);
            }
            data.IssuerEntryName = ReceiptUtil.GetIssuerEntryName(settings, data.FreewayCardType, data.MaskedCard);
            if (prsp.IssuerName == null)
            {
                prsp.IssuerName = data.CardIssuer;
            }

            // DCC fields come from the server response only when the receipt data has no exchange
            // rate yet. An unparsable scale leaves the existing value, and the foreign amount is
            // parsed with the invariant culture, so "12.34" is 12.34 in any locale.
            if (String.IsNullOrEmpty(data.ExchangeRate) && !String.IsNullOrEmpty(prsp.ExchangeRate))
            {
                data.DccElected = prsp.DCCAccepted;
                data.ExchangeRate = prsp.ExchangeRate;
                data.Margin = prsp.Margin;
                data.ForeignCurrencyAlpha = prsp.ForeignCurrencyAlpha;
                int scale;
                if (Int32.TryParse(prsp.ForeignCurrencyScale, out scale))
                {
                    data.ForeignCurrencyScale = scale;
                }

                if (!String.IsNullOrEmpty(prsp.ForeignAmount))
                {
                    data.ForeignAmount = Decimal.Parse(prsp.ForeignAmount, NumberStyles.Any, CultureInfo.InvariantCulture);
                }


                data.DCCDisclaimer = prsp.DCCDisclaimer;
            }

            // Once DCC is elected the configured disclaimer replaces any disclaimer copied from
            // the response; the masked card is passed as the BIN for prefix matching.
            if (data.DccElected)
            {

                data.DCCDisclaimer = GetDccDisclaimer(_paymentRequest.TransMode == TransMode.Auth,
                    data.MaskedCard, null, data.ForeignCurrencyAlpha?.ToString(), data.Margin?.ToString());
            }

            if (evt.SignatureData != null || _approvalSignatureData != null)
            {
                // signature data of SOME kind is available, per SSM-128, suppress signature line printing
                data.PrintSignatureLine = false;
            }

            // Suppression requested by the POS applies whether or not signature data exists.
            if (_paymentRequest.SuppressSignature)
            {
                data.PrintSignatureLine = false;        // Override Signature Print with POS Request to Suppress Signature
            }

            // PAX for whatever reason does not mask with 'x' in GetMaskedPan for GIFT cards.  Replace with '*'
            if (data.CardIssuer == "GIFT" && data.MaskedCard.IndexOf("x", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Example: "XXXXXXXXXXXX1234" on a gift card becomes "************1234"; other
                // cards are re-masked with '*' keeping the last four digits.
                data.MaskedCard = data.MaskedCard.Replace('X', '*').Replace('x', '*');
            }
            else
            {
                data.MaskedCard = MaskUtil.GetMaskedPan(data.MaskedCard, '*', 0, 4);
            }


            // Only chip transactions print EMV data, filtered to the approved tag list or the
            // declined list, and a CardError result marks the receipt as a chip decline.
            if (e?.ChipMode == true && e.ChipData != null)
            {
                data.PrintEmvData = true;

                // Select EMV tags to show on receipt for payment
                var tagsToShow = evt.EventType == PaymentDriverEventType.PaymentApproved
                    ? SynolixLane.ApprovedEmvTags
                    : SynolixLane.DeclinedEmvTags;      // Filter based on the event type (approved/declined)

                data.ChipData = new ChipData(e.ChipData.Where(x => tagsToShow.Contains(x.TagId)));

                data.IsChipDecline = e.Result == MsrOperationResult.CardError;
            }


            // An approval for zero prints no total; otherwise approvals print the server's
            // approved amount and declines print the requested tender amount.
            if (data.IsApproved && prsp.ApprovedAmount == decimal.Zero)
            {
                data.TransactionTotal = null;
            }
            else
            {
                data.TransactionTotal = data.IsApproved ? prsp.ApprovedAmount : _paymentRequest.TenderAmount;       //evt.PaymentResponseData.ApprovedAmount contains the full amount on partial auth, including cashback
            }
           

            // Approved: the subtotal is the total minus the add-ons shown. Example: approved 25.00
            // with tip 3.00 shown and cashback 2.00 gives a subtotal of 20.00. The tip is
            // subtracted only when tips are shown on the receipt, and with no add-on the subtotal
            // is cleared.
            if (data.IsApproved)
            {
                bool isAddOnAmountPresent = false;
                data.SubTotalAmount = data.TransactionTotal;

                if (settings.ShowTiponReceipt)
                {
                    if (prsp.TipAmount != null)
                    {
                        data.SubTotalAmount -= prsp.TipAmount.Value;
                        data.TipAmount = prsp.TipAmount;
                        isAddOnAmountPresent = true;
                    }
                }
                if (prsp.CashBackAmount != null)
                {
                    if (prsp.CashBackAmount.Value > 0)
                    {
                        data.SubTotalAmount -= prsp.CashBackAmount.Value;
                        data.CashBackAmount = prsp.CashBackAmount;
                        isAddOnAmountPresent = true;
                    }
                }

                if (prsp.DonationAmount != null)
                {
                    if (prsp.DonationAmount.Value > 0)
                    {
                        data.SubTotalAmount -= prsp.DonationAmount;
                        data.DonationAmount = prsp.DonationAmount;
                        var disclaimer = GetDonationDisclaimer(null);
                        if (!String.IsNullOrEmpty(disclaimer))
                        {
                            data.DonationDisclaimer = disclaimer;
                        }
                        else
                        {
                            _logger.LogMessage(MsrLogLevel.Trace, "Disclaimer Not configured");
                        }
                        isAddOnAmountPresent = true;
                    }
                }
                if (!isAddOnAmountPresent)
                {
                    data.SubTotalAmount = null;
                }
            }
            else
            {
                // Declined: add-ons entered on the device, present in the response but not in the
                // request, are added to the total; those sent in the request are already in the
                // tender amount and come off the subtotal. Example: tender 20.00 plus device
                // cashback 5.00 gives a total of 25.00 and a subtotal of 20.00.
                data.SubTotalAmount = data.TransactionTotal;
                bool isAddOnAmountPresent = false;
                if (preq.TipAmount == null)
                {
                    if (prsp.TipAmount != null)
                    {
                        if (prsp.TipAmount.Value > 0)
                        {
                            data.TransactionTotal += prsp.TipAmount;
                        }
                    }
                }
                if (settings.ShowTiponReceipt)
                {
                    if (prsp.TipAmount != null)
                    {
                        data.TipAmount = prsp.TipAmount;
                        if (preq.TipAmount != null)
                        {
                            data.SubTotalAmount -= prsp.TipAmount.Value;
                        }
                        isAddOnAmountPresent = true;
                    }
                }
                if (preq.CashbackAmount == null)
                {
                    if (prsp.CashBackAmount != null)            //CashBack Amount got manualy entered
                    {
                        if (prsp.CashBackAmount.Value > 0)
                        {
                            data.TransactionTotal += prsp.CashBackAmount;
                        }
                    }
                }
                if (prsp.CashBackAmount != null)
                {
                    if (prsp.CashBackAmount.Value > 0)
                    {
                        data.CashBackAmount = prsp.CashBackAmount;
                        if (preq.CashbackAmount != null)
                        {
                            data.SubTotalAmount -= prsp.CashBackAmount.Value;
                        }
                        isAddOnAmountPresent = true;
                    }
                }
                if (preq.DonationAmount == null)
                {
                    if (prsp.DonationAmount != null)
                    {
                        if(prsp.DonationAmount.Value > 0)
                        {
                            data.TransactionTotal += prsp.DonationAmount;
                        }
                    }
                }
                if (prsp.DonationAmount != null)
                {
                    if (prsp.DonationAmount.Value > 0)
                    {
                        data.DonationAmount = prsp.DonationAmount;
                        if (preq.DonationAmount != null)
                        {
                            data.SubTotalAmount -= prsp.DonationAmount;
                        }
                        isAddOnAmountPresent = true;
                    }
                }
                if (!isAddOnAmountPresent)
                {
                    data.SubTotalAmount = null;
                }
            }
            // The driver's transaction amount, when present, becomes TotalAmount separately from
            // the totals computed above.
            if (e != null)
            {
                if (e.TransactionAmount != null)
                {
                    data.TotalAmount = e.TransactionAmount.Value;
                }
            }
            // Prefers the structured card data block, then one parsed from the string form, and
            // falls back to an empty block.
            data.Cdb = prsp.ResponseCardData ?? CardDataBlock.Parse(prsp.ResponseCardDataString) ?? new CardDataBlock();
            data.Decision = prsp.Decision;
            data.ErrorCode = prsp.ErrorCode;
            data.InvoiceNumber = preq.InvoiceNumber;
            data.TerminalId = preq.TerminalId;
            data.ReceiptCulture = preq.ReceiptCulture;
            // Only savings and checking accounts get a label; other account types leave
            // AccountType as the driver supplied it.
            if (e != null && e.AccountType == MsrLib.AccountType.Savings)
            {
                data.AccountType = ResourceStrings.ResourceStrings.Savings.ToUpper();
            }
            else if (e != null && e.AccountType == MsrLib.AccountType.Checking)
            {
                data.AccountType = ResourceStrings.ResourceStrings.Checking.ToUpper();
            }

            return data;
        }

        /// <summary>
        /// Auth and Sale both print as purchases; an enum value not listed throws.
        /// </summary>
        private TransactionType GetTransactionTypeFromTransMode(TransMode mode)
        {
            switch (mode)
            {
                case TransMode.Unspecified:
                    return TransactionType.Unknown;

                case TransMode.Auth:
                case TransMode.Sale:
                    return TransactionType.Purchase;

                case TransMode.Refund:
                    return TransactionType.Return;

                default:
                    throw new ArgumentOutOfRangeException("mode", mode, null);
            }
        }

        /// <summary>
        /// Auth maps to AuthOnly, while Sale and Refund share SaleMode; an enum value not listed
        /// throws.
        /// </summary>
        private TransactionMode GetTransactionModeFromTransMode(TransMode mode)
        {
            switch (mode)
            {
                case TransMode.Unspecified:
                    return TransactionMode.None;

                case TransMode.Auth:
                    return TransactionMode.AuthOnly;

                case TransMode.Sale:
                case TransMode.Refund:            // Refund also uses reconciliation
                    return TransactionMode.SaleMode;

                default:
                    throw new ArgumentOutOfRangeException("mode", mode, null);
            }
        }

        /// <summary>
        /// Stands in when no gateway is supplied: every authorization, abort, offline approval and
        /// key exchange returns an offline approval, the DCC rate is empty, and follow-up calls do
        /// nothing.
        /// </summary>
        protected class NullPaymentProcessor : AlsaNiaProcessor
        {
            public static readonly NullPaymentProcessor Instance = new NullPaymentProcessor();

            public bool DidTransaction => false;

            private PoiDrivers.PaymentProcessorResponseData OfflineResult()
            {
                return new PoiDrivers.PaymentProcessorResponseData
                {
                    HostResponseData = new HostResponseData { AuthorizationResult = AuthorizationStatus.OfflineApproval },      // This null payment processor is only used by the interface test app
                };
            }

            public PoiDrivers.PaymentProcessorResponseData FinalAuthorizationResult => OfflineResult();

            public string LastTransactionId => null;

            public bool HasCredentialsForKeyExchange => false;

            public PoiDrivers.PaymentProcessorResponseData Abort(string reversalReasonCode, string decisionCode, string errorCode, string errorMessage)
            {
                return OfflineResult();
            }

            public PoiDrivers.PaymentProcessorResponseData Authorize(PaymentStateData psd, CardSwipeEvents e, bool allowSaf, bool forceOffline)
            {
                return OfflineResult();
            }

            public void Followup(FollowupData followupData)
            {
            }

            public PoiDrivers.PaymentProcessorResponseData ApproveOffline(PoiDrivers.PaymentReferralResult referralResult, bool forceOffline)
            {
                return OfflineResult();
            }

            public PoiDrivers.PaymentProcessorResponseData PosStoreApproveOffline(PoiDrivers.PaymentReferralResult referralResult, bool useEmvChipApproval)
            {
                return OfflineResult();
            }

            public PoiDrivers.PaymentProcessorResponseData KeyExchange(PaymentStateData psd, CardSwipeEvents e)
            {
                return OfflineResult();
            }

            public DccRateResponseData GetDccRate(PaymentStateData psd, CardSwipeEvents e)
            {
                return new DccRateResponseData();
            }

            public void UpdateFollowupSigCap(string signature)
            {

            }

            public void UpdateFollowupMsrResults(MsrLib.MsrOperationEventArgs e, bool supportsOfflineChipApproval)
            {
            }

            public void Followup()
            {
            }

            public void UpdateOfflineChipData(CardSwipeEvents e)
            {
               
            }
        }


        /// <summary>
        /// With a null helper the disclaimer comes from app settings, where a missing key yields
        /// null.
        /// </summary>
        public static string GetDonationDisclaimer(ConfigHelper cfg)
        {
            return GetSettingFromConfigHelperOrDefault("donation.disclaimer", cfg);
        }

        /// <summary>
        /// Precedence: the pre-auth disclaimer for auths, then one chosen by a leading 4 or 5 in
        /// the bin, then the default, then an empty string. Placeholders are then filled; for
        /// example "Rate incl [margin]%" with margin "3.5" becomes "Rate incl 3.5%".
        /// </summary>
        public static string GetDccDisclaimer(bool isAuth, string bin, ConfigHelper cfg, string foreignCurrencyAlpha, string margin)
        {
            var tip = string.Empty;
            if (isAuth)
            {
                tip = GetSettingFromConfigHelperOrDefault("dccPreAuthDisclaimer", cfg);
            }

            if (string.IsNullOrEmpty(tip) && !string.IsNullOrEmpty(bin))
            {
                if (bin.StartsWith("4"))
                {
                    tip = GetSettingFromConfigHelperOrDefault("dccVSDisclaimer", cfg);
                }
                else if (bin.StartsWith("5"))
                {
                    tip = GetSettingFromConfigHelperOrDefault("dccMCDisclaimer", cfg);
                }
            }

            if (string.IsNullOrEmpty(tip))
            {
                tip = GetSettingFromConfigHelperOrDefault("dccDefaultDisclaimer", cfg);
            }

            if(string.IsNullOrEmpty(tip))
            {
                tip = string.Empty;
            }

            // The currency name is looked up only when the text uses that placeholder; the alpha
            // code and margin placeholders are replaced unconditionally.
            if (tip.Contains("[ForeignCurrency]"))
            {
                ReceiptUtil.TryGetCurrencyName(foreignCurrencyAlpha, out var foreignCurrency);
                tip = tip.Replace("[ForeignCurrency]", foreignCurrency);
            }
            tip = tip.Replace("[ForeignCurrencyAlpha]", foreignCurrencyAlpha);
            tip = tip.Replace("[margin]", margin);

            return tip;
        }

        /// <summary>
        /// A null helper falls back to app settings; otherwise the helper alone is consulted.
        /// </summary>
        private static string GetSettingFromConfigHelperOrDefault(string setting, ConfigHelper cfg = null)
        {
            if (cfg == null)
            {
                return ConfigurationManager.AppSettings[setting];
            }

            return cfg.GetStringSetting(setting);
        }


    }
}
