/*
 * Holds the state that the payment flow shares while it processes one transaction. The request,
 * authorization processor, lane, MSR device and POI driver are fixed at construction. Auth
 * responses, DCC data, follow-up data, state and the response are set as processing moves on.
 * Gift-card EAN and EMV/trace options are read once from the lane config in the constructor, so
 * later steps all see the same values. Disposing the context clears the lane's payment operation
 * if this context set one.
 */
using System;
using WelsaLor.PoiDrivers;

namespace WelsaLor.Transactions.PaymentFlow
{
    /// <summary>
    /// Represents the current state of the transaction while it is being processed in an MsrDevice
    /// </summary>
    internal sealed class PaymentFlowTransactionContext : IDisposable
    {
        internal TransactionRequest Request => _request;
        internal IAuthorizeProcessor Processor => _processor;
        internal SynolixLane Lane => _lane;
        internal MsrLib.IMsrDeviceInstance Device => _device;
        internal PoiDriver PoiDriver => _poiDriver;
        internal bool ClearLines => _clearLines;
        internal LaneCancelLock CompositeLaneCancelLock => _laneCancelLock;
        internal DccRateResponseData DccRateResponseData { get; set; }
        internal FollowupData FollowupData { get; set; }
        internal string[] GcEanEntry => _gcEanEntry;
        internal int GcEanMin => _gcEanMin;
        internal int GcEanMax => _gcEanMax;
        internal string GcEanPromptId => _gcEanPromptId;
        internal bool InvalidTransaction { get; set; }
        /// <summary>
        /// Starts as an empty TransactionResponse, so callers get a non-null object before any step
        /// fills it in.
        /// </summary>
        internal TransactionResponse Response { get; set; } = new TransactionResponse();

        internal PaymentStateData TransactionState {
            get { return _transState; }
            set { _transState = value; }
        }

        internal bool DccShown { get; set; }
        internal MsrLib.HostResponseData HostAuthResponse { get; set; }
        internal FigaroAuthorizeResponseData FigaroAuthResponse { get; set; }
        internal MsrLib.IMsrPaymentOperation PaymentOperation { get; set; }

        /// <summary>
        /// Reads and writes go through _timeoutLock, so one thread can flag a timeout while another
        /// thread checks it.
        /// </summary>
        internal bool TimeoutError
        {
            get { lock (_timeoutLock) { return _timeoutError; } }
            set { lock (_timeoutLock) { _timeoutError = value; } }
        }

        internal bool ReturnAllEmvTags => _returnAllEmvTags;
        internal bool TraceInputEvents => _traceInputEvents;

        internal PaymentFlowTransactionContext(TransactionRequest request,
                                               IAuthorizeProcessor processor,
                                               SynolixLane lane,
                                               MsrLib.IMsrDeviceInstance device,
                                               PoiDriver poiDriver,
                                               bool clearLines,
                                               LaneCancelLock laneCancelLock)
        {
            // Each of these five dependencies throws ArgumentNullException when null, but
            // laneCancelLock is stored without a check and may be null.
            _request = request ?? throw new ArgumentNullException(nameof(request));
            _processor = processor ?? throw new ArgumentNullException(nameof(processor));
            _lane = lane ?? throw new ArgumentNullException(nameof(lane));
            _device = device ?? throw new ArgumentNullException(nameof(device));
            _poiDriver = poiDriver ?? throw new ArgumentNullException(nameof(poiDriver));
            _clearLines = clearLines;
            _laneCancelLock = laneCancelLock;

            // The EAN limits and prompt id are read only when gc.eanEntry yields at least one
            // comma-separated entry. If the setting is absent or empty, GcEanMin and GcEanMax stay
            // 0, not the defaults of 0 and 8, and GcEanPromptId stays null instead of "233".
            _gcEanEntry = Lane.Config.GetMultiStringSetting("gc.eanEntry", new[] { ',' });
            if (_gcEanEntry != null && _gcEanEntry.Length > 0)
            {
                _gcEanMax = Lane.Config.GetIntSetting("gc.eanMax", 8);
                _gcEanMin = Lane.Config.GetIntSetting("gc.eanMin", 0);
                _gcEanPromptId = Lane.Config.GetStringSetting("gc.eanPromptId", "233");
            }
            // EMV tag return defaults to on and input-event tracing to off when the settings are
            // missing.
            _returnAllEmvTags = Lane.Config.GetBoolSetting("returnAllEmvTags", true);

            _traceInputEvents = Lane.Config.GetBoolSetting("traceInputEvents", false);
        }

        /// <summary>
        /// The _isDisposed guard turns repeated calls into no-ops. The lane's payment operation is
        /// cleared only on the disposing path, and only when this context holds a PaymentOperation.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    if (PaymentOperation != null)
                    {
                        Lane.SetPaymentOperation(null);
                    }
                }

                _isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Dispose(true) runs the cleanup, and SuppressFinalize tells the runtime not to
            // finalize this object afterwards.
            GC.SuppressFinalize(this);
        }

        private readonly TransactionRequest _request;
        private readonly IAuthorizeProcessor _processor;
        private readonly SynolixLane _lane;
        private readonly MsrLib.IMsrDeviceInstance _device;
        private readonly PoiDriver _poiDriver;
        private readonly bool _clearLines;
        /// <summary>
        /// Volatile, and also guarded by _timeoutLock in the TimeoutError accessors.
        /// </summary>
        private volatile bool _timeoutError;
        private PaymentStateData _transState;
        
        //Locking tool to ensure the cancel lock of Susanna and
        //the cancel lock of the xpi driver are the same lock
        internal LaneCancelLock _laneCancelLock;
        private readonly object _timeoutLock = new object();

        //Gift Card issue with "EAN:" value in Track2 data
        private readonly string[] _gcEanEntry;
        private readonly int _gcEanMin;
        private readonly int _gcEanMax;
        private readonly string _gcEanPromptId;

        private readonly bool _returnAllEmvTags;
        private readonly bool _traceInputEvents;
        /// <summary>
        /// Set once by Dispose(bool) and never reset, without any lock.
        /// </summary>
        private bool _isDisposed;
    }
}
