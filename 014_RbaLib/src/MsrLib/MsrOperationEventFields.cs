using System;

namespace MsrLib
{
    /// <summary>
    /// The fields of an operation event as a driver fills them in; MsrOperationEventArgs.Create
    /// turns them into the read-only event. Adds the operation's own fields to MsrEventFields.
    /// </summary>
    [Serializable]
    public class MsrOperationEventFields : MsrEventFields
    {
        public MsrOperationType OperationType;

        public MsrEventNotificationType NotificationType;

        /// <summary>
        /// True on the last event of the operation.
        /// </summary>
        public bool OperationComplete;

        /// <summary>
        /// Left Unspecified by every event that does not carry the operation's result.
        /// </summary>
        public MsrOperationResult Result = MsrOperationResult.Unspecified;

        /// <summary>
        /// Set on ProgressReport events.
        /// </summary>
        public MsrProgressReportStep Progress;

        /// <summary>
        /// The code a reversal of the payment is sent with; null when no reversal is needed.
        /// </summary>
        public string ReversalReasonCode;

        /// <summary>
        /// How the caller answers the event; the operation supplies default callbacks when the
        /// driver leaves this null. Not serialized: it belongs to the running operation.
        /// </summary>
        [NonSerialized]
        public MsrEventInternalCallbacks EventCallbacks;
    }
}
