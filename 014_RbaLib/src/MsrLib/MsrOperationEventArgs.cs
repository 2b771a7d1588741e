using System;

namespace MsrLib
{
    /// <summary>
    /// An event of an operation (card read, authorise, signature, payment complete, failure...),
    /// read-only once built from MsrOperationEventFields.
    /// </summary>
    [Serializable]
    public class MsrOperationEventArgs : MsrEventArgs
    {
        private readonly MsrOperationType _operationType;
        private readonly MsrEventNotificationType _notificationType;
        private readonly bool _operationComplete;
        private readonly MsrOperationResult _result;
        private readonly MsrProgressReportStep _progress;
        private readonly string _reversalReasonCode;
        private readonly bool _isPreview;
        [NonSerialized]
        private readonly IMsrEventCallbacks _eventCallbacks;

        public static MsrOperationEventArgs Create(MsrOperationEventFields f)
        {
            return new MsrOperationEventArgs(f, false);
        }

        /// <summary>
        /// The event as AsyncEvent handlers see it, when it is posted and before Run delivers it;
        /// with no Event handler it is the only delivery, so it carries the callbacks too.
        /// </summary>
        public static MsrOperationEventArgs CreatePreview(MsrOperationEventFields f)
        {
            return new MsrOperationEventArgs(f, true);
        }

        internal MsrOperationEventArgs(MsrOperationEventFields f, bool isPreview) : base(f)
        {
            _operationType = f.OperationType;
            _notificationType = f.NotificationType;
            _operationComplete = f.OperationComplete;
            _result = f.Result;
            _progress = f.Progress;
            _reversalReasonCode = f.ReversalReasonCode;
            _isPreview = isPreview;
            _eventCallbacks = f.EventCallbacks;
        }

        public MsrOperationType OperationType => _operationType;

        public MsrEventNotificationType NotificationType => _notificationType;

        public bool OperationComplete => _operationComplete;

        public bool IsPreview => _isPreview;

        /// <summary>
        /// The operation's result, or null on events that carry none.
        /// </summary>
        public MsrOperationResult? Result
        {
            get { return _result == MsrOperationResult.Unspecified ? (MsrOperationResult?)null : _result; }
        }

        public MsrProgressReportStep Progress => _progress;

        /// <summary>
        /// True when the payment must be reversed at the host (see GetReversalReasonCodeString).
        /// </summary>
        public bool ReversalRequired => _reversalReasonCode != null;

        public string GetReversalReasonCodeString()
        {
            return _reversalReasonCode ?? string.Empty;
        }

        public IMsrEventCallbacks GetEventCallbacks()
        {
            return _eventCallbacks;
        }

        /// <summary>
        /// The callbacks as the interface the event type answers through, or null when they are
        /// not of that kind.
        /// </summary>
        public T GetEventCallbacks<T>() where T : class, IMsrEventCallbacks
        {
            return _eventCallbacks as T;
        }

        public string GetMaskedPan(int first, int last)
        {
            return GetMaskedPan(first, last, '*');
        }
    }
}
