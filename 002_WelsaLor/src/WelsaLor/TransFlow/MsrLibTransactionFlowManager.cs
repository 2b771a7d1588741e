/*
 * Adapts the transaction flow to an MsrLib device. The abstract manager opens, updates and closes
 * line-display operations across a transaction, builds the payment flow engine, and hands that
 * engine a processor built from the begin-payment request's template. It also arbitrates sync
 * operations against both of these. Sync start, stop and cancel run under StateChangeSyncRoot and
 * share the _linedisp and _engine fields with the transaction methods. Two engine subclasses each
 * pick a device-specific payment driver, and the RBA one also passes EMV configuration strings
 * through to the driver options. PaymentProcessorWrapper stands in front of an optional real
 * processor and answers with a fixed decline when none is attached.
 */
using System;
using System.Threading;
using MsrLib;
using MsrLib.Logging;
using WelsaLor.ReceiptData;
using WelsaLor.PoiDrivers;
using WelsaLor.TransFlow.Events;

namespace WelsaLor.TransFlow
{
    /// <summary>
    /// Engine for RAM devices: only the payment driver differs from the base, since its
    /// GetPaymentOptions override just forwards.
    /// </summary>
    internal class RamMsrLibPaymentFlowEngine : MsrLibPaymentFlowEngine
    {
        public RamMsrLibPaymentFlowEngine(int seqnumStart, IMsrDeviceInstance device, AlsaNiaProcessor gateway) : base(seqnumStart, device, gateway)
        {
        }

        protected override PaymentDriverPaymentOptions GetPaymentOptions(BeginPaymentRequest request)
        {
            return base.GetPaymentOptions(request);
        }

        /// <summary>
        /// When no gateway is given, as from the flow managers here which pass null, the driver is
        /// built around NullPaymentProcessor.Instance so it still gets a processor object.
        /// </summary>
        protected override MsrLibPaymentDriver CreatePaymentEngine(IMsrDeviceInstance device, AlsaNiaProcessor gateway)
        {
            return new RamMsrLibPaymentDriver(device, gateway ?? NullPaymentProcessor.Instance);
        }
    }

    internal class RbaMsrLibPaymentFlowEngine : MsrLibPaymentFlowEngine
    {
        public RbaMsrLibPaymentFlowEngine(int seqnumStart, IMsrDeviceInstance device, AlsaNiaProcessor gateway) : base(seqnumStart, device, gateway)
        {
        }

        /// <summary>
        /// Copies the read request's EMV contact and contactless config strings into
        /// DeviceSpecificData under fixed keys; a null string leaves that key as the base options
        /// had it.
        /// </summary>
        protected override PaymentOptions GetPaymentOptions(BeginReadRequest request)
        {
            var options = base.GetPaymentOptions(request);
            if (request.EMVChipConfig != null)
            {
                options.DeviceSpecificData["EmvContactConfig"] = request.EMVChipConfig;
            }
            if (request.EMVTapConfig != null)
            {
                options.DeviceSpecificData["EmvContactlessConfig"] = request.EMVTapConfig;
            }
            return options;
        }

        /// <summary>
        /// Same key mapping as the read overload, applied to payment options, so reads and payments
        /// hand the same EMV configuration to the driver.
        /// </summary>
        protected override PaymentDriverPaymentOptions GetPaymentOptions(BeginPaymentRequest request)
        {
            var options = base.GetPaymentOptions(request);
            if (request.EMVChipConfig != null)
            {
                options.DeviceSpecificData["EmvContactConfig"] = request.EMVChipConfig;
            }
            if (request.EMVTapConfig != null)
            {
                options.DeviceSpecificData["EmvContactlessConfig"] = request.EMVTapConfig;
            }
            return options;
        }

        /// <summary>
        /// Same null-gateway fallback as the RAM engine, but with the RBA driver.
        /// </summary>
        protected override MsrLibPaymentDriver CreatePaymentEngine(IMsrDeviceInstance device, AlsaNiaProcessor gateway)
        {
            return new RbaMsrLibPaymentDriver(device, gateway ?? NullPaymentProcessor.Instance);
        }
    }

    public abstract class MsrLibTransactionFlowManager : TransactionFlowManager
    {
        /// <summary>
        /// _syncActive, _activeSyncCookie, _syncCancel and _syncIdle together describe the one sync
        /// operation allowed at a time; they are written only inside StateChangeSyncRoot locks in
        /// StartSyncOperation and StopSyncOperation.
        /// </summary>
        private bool _syncActive;

        /// <summary>
        /// Incremented both when a sync starts and when it stops, so a cookie matches only until
        /// its sync is stopped. For example, the first start returns 1, stop(1) moves the value to
        /// 2, a second stop(1) does nothing, and the next start returns 3.
        /// </summary>
        private int _activeSyncCookie;

        /// <summary>
        /// Cancel handle for the current sync operation or transaction, if any
        /// </summary>
        private CancellationTokenSource _syncCancel;

        /// <summary>
        /// Supplies the device once at construction and the logger for every LogMessage call.
        /// </summary>
        private readonly SynolixLane _lane;

        private readonly IMsrDeviceInstance _device;

        /// <summary>
        /// Current line-display operation, also used by subclasses. It is null until BeginTransImpl
        /// or a restore opens one, and EndTransImpl resets it to null only once it has completed.
        /// </summary>
        protected IMsrDisplayOperation _linedisp;

        protected IMsrPaymentOperation _payop;

        private PaymentOptions _newPaymentOptions;

        private ICardReadEventCallbacks _cardReadEventCb;

        /// <summary>
        /// Set by CreatePaymentFlowEngine. OnBeginPaymentCalled, UpdateDisplayDuringFlowImpl and
        /// CompleteSignatureImpl_Retry dereference it, so they require an engine to have been
        /// created first.
        /// </summary>
        private MsrLibPaymentFlowEngine _engine;

        /// <summary>
        /// Starts signalled, meaning no sync is active; StartSyncOperation resets it and
        /// StopSyncOperation sets it again.
        /// </summary>
        private System.Threading.ManualResetEvent _syncIdle = new System.Threading.ManualResetEvent(true);

        /// <summary>
        /// The device is fetched from the lane only here and kept in a readonly field, so this
        /// instance keeps using that device object.
        /// </summary>
        protected MsrLibTransactionFlowManager(bool isOnline, SynolixLane lane) : base(isOnline)
        {
            _lane = lane;
            _device = _lane.GetCurrentDevice();
            LogMessage(MsrLogLevel.Trace, "Initialized MsrLib Transaction Flow Manager");
        }

        /// <summary>
        /// Do anything by saving device state needed for after a sync operation.  Backup any relevant device state, that needs restoring when the sync operation is complete.
        /// </summary>
        protected abstract void SaveDeviceStateBeforeSyncOperation();

        protected abstract DisplayOptions GetDisplayOptions(DisplayData updateData);

        protected abstract UpdateDisplayOptions GetUpdateDisplayOptions(DisplayData updateData);

        /// <summary>
        /// Creates its own token source and returns its token. When the sync is refused the result
        /// is null and the source is never stored, so TryCancelSyncOperation can't cancel that
        /// token.
        /// </summary>
        public object StartSyncOperation(out CancellationToken cancelToken)
        {
            var newSrc = new System.Threading.CancellationTokenSource();
            cancelToken = newSrc.Token;
            return StartSyncOperation(newSrc);
        }

        /// <summary>
        /// Allows only one sync at a time, and none while an existing engine reports it can't start
        /// one; with no engine yet, a sync may start.
        /// </summary>
        protected virtual bool CanStartSyncOperation(CancellationTokenSource cancelSource)
        {
            if (_syncActive)
            {
                //  Sync already active
                return false;
            }

            //  Cannot start a sync operation if the engine is blocked
            return _engine == null || _engine.CanStartSyncOperation;
        }

        /// <summary>
        /// Under the state lock, this checks eligibility, then lets the subclass save device state,
        /// then records the cancel source, marks sync busy and returns a fresh boxed int cookie for
        /// StopSyncOperation. When refused, it returns null without touching any state.
        /// </summary>
        public object StartSyncOperation(CancellationTokenSource cancelSource)
        {
            lock (StateChangeSyncRoot)
            {
                if (!CanStartSyncOperation(cancelSource))
                {
                    return null;
                }

                SaveDeviceStateBeforeSyncOperation();

                _syncCancel = cancelSource;
                _syncIdle.Reset();
                _syncActive = true;

                _activeSyncCookie++;

                return _activeSyncCookie;
            }
        }

        /// <summary>
        /// Stale or foreign cookies are ignored because int.Equals(object) is true only for a boxed
        /// int of the same value. restoreState lets the caller skip reopening the display.
        /// </summary>
        public void StopSyncOperation(object syncCookie, bool restoreState)
        {
            lock (StateChangeSyncRoot)
            {
                if (_activeSyncCookie.Equals(syncCookie))
                {
                    _activeSyncCookie++; // invalidate cookie

                    _syncActive = false;
                    _syncIdle.Set();
                    _syncCancel = null;

                    if (restoreState)
                    {
                        RestoreDeviceStateAfterSyncOperation();
                    }
                }
            }
        }

        /// <summary>
        /// Reopens a blank display operation only while a transaction is in a state other than Idle
        /// or PaymentFlow; during PaymentFlow, display updates go through the engine instead (see
        /// UpdateDisplayDuringFlowImpl).
        /// </summary>
        protected virtual void RestoreDeviceStateAfterSyncOperation()
        {
            if (CurrentState.State != TransactionState.Idle && CurrentState.State != TransactionState.PaymentFlow)
            {
                // An empty DisplayData has no lines and no ClearDisplay flag; in the RAM subclass
                // that yields null lines and no appending.
                var displayData = new DisplayData();
                var displayOptions = GetDisplayOptions(displayData);

                _linedisp = _device.OpenDisplayOperation(displayOptions);
                _linedisp.Begin();
            }
        }

        protected bool IsSyncBusy
        {
            get { return _syncActive; }
        }

        /// <summary>
        /// Ends any running display operation before building the engine. The gateway is null here,
        /// so the engine's driver starts without a real processor until OnBeginPaymentCalled
        /// supplies one.
        /// </summary>
        protected sealed override AlsaNiaFlowEngine CreatePaymentFlowEngine()
        {
            EndCurrentDisplayOperation();

            return _engine = CreateMsrLibPaymentFlowEngine(CurrentEventSeqnum, _device, null);
        }

        protected virtual MsrLibPaymentFlowEngine CreateMsrLibPaymentFlowEngine(int seqnumStart, IMsrDeviceInstance device, AlsaNiaProcessor gateway)
        {
            return new MsrLibPaymentFlowEngine(CurrentEventSeqnum, _device, null);
        }

        /// <summary>
        /// Any TransMode other than Sale, Auth and Refund throws, so GetPaymentProcessor throws for
        /// such requests.
        /// </summary>
        private static POSRequestType GetPosRequestType(TransMode transMode)
        {
            switch (transMode)
            {
                case TransMode.Sale:
                    return POSRequestType.Sale;
                case TransMode.Auth:
                    return POSRequestType.Auth;
                case TransMode.Refund:
                    return POSRequestType.Refund;
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Returns null when the request has no template or the template has no POSRequest.
        /// Otherwise it builds a processor carrying the request's receipt, signature and
        /// store-and-forward settings, with SafEnabled true only for SafMode Yes.
        /// </summary>
        private AlsaNiaProcessor GetPaymentProcessor(BeginPaymentRequest request)
        {
            var posRequest = request.Template?.POSRequest;
            if (posRequest == null)
            {
                return null;
            }

            return new PosRequestPaymentProcessor(posRequest, request.AlternateServerUrlKey, _device.GetLogger())
            {
                SafEnabled = request.SafMode == StoreAndForwardMode.Yes,
                ReceiptEol = request.ReceiptEol,
                ReceiptFormat = request.ReceiptFormat,
                ReceiptMargin = request.ReceiptMargin,
                ReceiptWidth = request.ReceiptWidth,
                RequestType = GetPosRequestType(request.TransMode),
                SignatureFormat = request.SignatureFormat,
            };
        }

        /// <summary>
        /// A missing POS request yields an error response with code 3153 and the invalid-template
        /// message. Otherwise the processor is attached to the current engine and null is returned.
        /// </summary>
        protected override ResponseBase OnBeginPaymentCalled(BeginPaymentRequest request)
        {
            var proc = GetPaymentProcessor(request);
            if (proc == null)
            {
                return request.CreateErrorResponse<BeginPaymentResponse>("E", "3153", WelsaLor.ResourceStrings.ResourceStrings.Invalid_Template_Object);
            }
            _engine.SetPaymentProcessor(proc);

            return null;
        }

        protected override SignOnResponse SignOnImpl(SignOnRequest request)
        {
            _lane.SetLaneOpen(true);
            LogMessage(MsrLogLevel.Trace, "signOn: Signed On");
            return request.CreateAcceptResponse<SignOnResponse>();
        }

        protected override SignOffResponse SignOffImpl(SignOffRequest request)
        {
            _lane.SetLaneOpen(false);
            LogMessage(MsrLogLevel.Trace, "signOff: Signed off");
            return request.CreateAcceptResponse<SignOffResponse>();
        }

        /// <summary>
        /// Starts a device transaction and opens the line display with the request's initial lines;
        /// that operation then stays in _linedisp for UpdateDisplayImpl.
        /// </summary>
        protected override BeginTransResponse BeginTransImpl(BeginTransRequest request)
        {
            _device.BeginTransaction();
            _linedisp = _device.OpenDisplayOperation(GetDisplayOptions(request.DisplayData));
            _linedisp.Begin();
            LogMessage(MsrLogLevel.Trace, "beginTrans: Began user display operation");
            return request.CreateAcceptResponse<BeginTransResponse>();
        }

        /// <summary>
        /// Requires an open _linedisp. If the operation has already finished asynchronously it is
        /// disposed and a new one is opened, with an unset ClearDisplay first forced to false,
        /// which the RAM subclass maps to appending lines. Otherwise the running operation is
        /// updated in place.
        /// </summary>
        protected override UpdateDisplayResponse UpdateDisplayImpl(UpdateDisplayRequest request)
        {
            if (_linedisp.AsyncCompleted)
            {
                _linedisp.Dispose();
                if (!request.DisplayData.ClearDisplay.HasValue)
                {
                    request.DisplayData.ClearDisplay = false;
                }
                _linedisp = _device.OpenDisplayOperation(GetDisplayOptions(request.DisplayData));
                _linedisp.Begin();
            }
            else
            {
                _linedisp.UpdateDisplay(GetUpdateDisplayOptions(request.DisplayData));
            }
            LogMessage(MsrLogLevel.Trace, "updateDisplay: Updated Display");
            return request.CreateAcceptResponse<UpdateDisplayResponse>();
        }

        /// <summary>
        /// During the payment flow, display updates go to the engine instead of _linedisp.
        /// </summary>
        protected override UpdateDisplayResponse UpdateDisplayDuringFlowImpl(UpdateDisplayRequest request)
        {
            _engine.UpdateDisplay(GetUpdateDisplayOptions(request.DisplayData));
            return request.CreateAcceptResponse<UpdateDisplayResponse>();
        }

        /// <summary>
        /// Ends the display operation first, waiting at most ten seconds, and clears _linedisp only
        /// if the operation actually completed. A false result from EndTransaction adds a 200 ms
        /// pause before the accept response.
        /// </summary>
        protected override EndTransResponse EndTransImpl(EndTransRequest request)
        {
            if (_linedisp != null)
            {
                LogMessage(MsrLogLevel.Trace, "endTrans: Aborting UserInput operation");
                EndCurrentDisplayOperation();
                if (_linedisp.Completed)
                {
                    _linedisp = null;
                }
            }
            if (!_device.EndTransaction())
            {
                Thread.Sleep(200);
            }
            return request.CreateAcceptResponse<EndTransResponse>();
        }

        protected override CompleteSignatureResponse CompleteSignatureImpl_Retry(CompleteSignatureRequest request)
        {
            return _engine.CompleteSignature(request);
        }

        /// <summary>
        /// Only signals the token: the sync stays marked active until its owner calls
        /// StopSyncOperation with its cookie. _syncCancel is non-null whenever _syncActive is true,
        /// because both are set together under this lock. Cancel runs token callbacks
        /// synchronously, here while the lock is held.
        /// </summary>
        protected override bool TryCancelSyncOperation()
        {
            lock (StateChangeSyncRoot)
            {
                if (!_syncActive)
                    return false;
                _syncCancel.Cancel();
                return true;
            }
        }

        public override void DeviceDisconnected()
        {
            LogMessage(MsrLogLevel.Debug, "Device disconnected");
        }

        public override void StartHybridPosRequest()
        {
            EndCurrentDisplayOperation();
        }

        /// <summary>
        /// Does nothing when there is no operation or it has already completed. Otherwise it asks
        /// the operation to end and blocks up to 10000 ms for its completion signal, continuing
        /// whether or not the signal arrives.
        /// </summary>
        public override void EndCurrentDisplayOperation()
        {
            if (_linedisp != null && !_linedisp.Completed)
            {
                _linedisp.End();
                _linedisp.AsyncOperationCompleteSignal.WaitOne(10000, false);
            }
        }

        /// <summary>
        /// The cast keeps the numeric value, so each TransactionFlowManager.LogLevel must have the
        /// same number as the matching MsrLogLevel.
        /// </summary>
        protected override void LogMessage(TransactionFlowManager.LogLevel level, string message)
        {
            LogMessage((MsrLogLevel)level, message);
        }

        protected override void LogMessage(TransactionFlowManager.LogLevel level, string message, params object[] parameters)
        {
            LogMessage((MsrLogLevel)level, message, parameters);
        }

        /// <summary>
        /// Every message gets a [TransFlow] prefix; with no lane, nothing is logged.
        /// </summary>
        protected void LogMessage(MsrLogLevel level, string message)
        {
            _lane?.Logger.LogMessage(level, "[TransFlow] " + message);
        }

        protected void LogMessage(MsrLogLevel level, string message, params object[] parameters)
        {
            _lane?.Logger.LogMessage(level, "[TransFlow] " + message, parameters);
        }
    }

    /// <summary>
    /// Forwards calls to a wrapped processor when there is one; without one, it answers with an
    /// offline decline or null.
    /// </summary>
    internal class PaymentProcessorWrapper : AlsaNiaProcessor
    {
        private AlsaNiaProcessor _realProcessor;
        /// <summary>
        /// Set by Authorize, so that DidTransaction and FinalAuthorizationResult can report an
        /// attempt even without a real processor.
        /// </summary>
        private bool _attemptedTransaction;

        /// <summary>
        /// A single shared decline instance with a zero approved amount, returned by any wrapper
        /// that has no real processor.
        /// </summary>
        private static readonly PaymentProcessorResponseData OfflineRejectResponseData = new PaymentProcessorResponseData()
        {
            IsApproved = false,
            HostResponseData = new HostResponseData()
            {
                ApprovedAmount = 0m,
                AuthorizationResult = AuthorizationStatus.None,
                Message = "Declined - No processor"
            }
        };

        #region AlsaNiaProcessor implementation

        /// <summary>
        /// Reports the wrapped processor's runtime type, or the wrapper's own type when none is
        /// wrapped.
        /// </summary>
        public Type ProcessorType
        {
            get { return (_realProcessor ?? (AlsaNiaProcessor)this).GetType(); }
        }

        /// <summary>
        /// Only one processor can be wrapped: a second call throws even with the same instance.
        /// Wrapping null leaves the wrapper empty, so a later call is still allowed.
        /// </summary>
        public void WrapProcessor(AlsaNiaProcessor proc)
        {
            if (_realProcessor != null)
            {
                throw new InvalidOperationException("Attempt to wrap an AlsaNiaProcessor when we already have one.");
            }
            _realProcessor = proc;
        }

        /// <summary>
        /// With a real processor, its result is passed through. Without one, this is null before
        /// any Authorize call and the shared decline after it.
        /// </summary>
        public PaymentProcessorResponseData FinalAuthorizationResult
        {
            get { return _realProcessor != null ? _realProcessor.FinalAuthorizationResult : (_attemptedTransaction ? OfflineRejectResponseData : null); }
        }

        public bool DidTransaction
        {
            // A wrapped processor's answer wins; the flag is used only when none is wrapped.
            get { return _realProcessor?.DidTransaction ?? _attemptedTransaction; }
        }

        public string LastTransactionId
        {
            get { return _realProcessor?.LastTransactionId; }
        }

        public bool HasCredentialsForKeyExchange
        {
            get { return _realProcessor != null && _realProcessor.HasCredentialsForKeyExchange; }
        }

        /// <summary>
        /// Records the attempt before forwarding. The ?? also substitutes the decline when the real
        /// processor itself returns null.
        /// </summary>
        public PaymentProcessorResponseData Authorize(PaymentStateData psd, CardSwipeEvents e, bool allowSaf, bool forceOffline)
        {
            _attemptedTransaction = true;
            return _realProcessor?.Authorize(psd, e, allowSaf, forceOffline) ?? OfflineRejectResponseData;
        }

        public PaymentProcessorResponseData Abort(string reversalReasonCode, string decisionCode, string errorCode, string errorMessage)
        {
            // Falls back to the decline like Authorize, but does not mark an attempt.
            return _realProcessor?.Abort(reversalReasonCode, decisionCode, errorCode, errorMessage) ?? OfflineRejectResponseData;
        }

        public PaymentProcessorResponseData ApproveOffline(PaymentReferralResult referralResult, bool forceOffline)
        {
            // This and the members below return null or do nothing when no processor is wrapped,
            // with no decline fallback.
            return _realProcessor?.ApproveOffline(referralResult, forceOffline);
        }

        public PaymentProcessorResponseData PosStoreApproveOffline(PaymentReferralResult referralResult, bool useEmvChipApproval)
        {
            return _realProcessor?.PosStoreApproveOffline(referralResult, useEmvChipApproval);
        }

        public PaymentProcessorResponseData KeyExchange(PaymentStateData psd, CardSwipeEvents e)
        {
            return _realProcessor?.KeyExchange(psd, e);
        }

        public DccRateResponseData GetDccRate(PaymentStateData psd, CardSwipeEvents e)
        {
            return _realProcessor?.GetDccRate(psd, e);
        }

        public void UpdateFollowupSigCap(string signature)
        {
            _realProcessor?.UpdateFollowupSigCap(signature);
        }

        public void UpdateFollowupMsrResults(MsrOperationEventArgs e, bool supportsOfflineChipApproval)
        {
            _realProcessor?.UpdateFollowupMsrResults(e, supportsOfflineChipApproval);
        }

        public void Followup()
        {
            _realProcessor?.Followup();
        }

        public void UpdateOfflineChipData(CardSwipeEvents e)
        {
            _realProcessor?.UpdateOfflineChipData(e);
        }
        #endregion
    }
}
