/*
 * Abstract base that the store-and-forward code is built on: subclasses encode and decode requests
 * and responses, run a replayed transaction, report a request's approved amount and supply the
 * lock taken around each replayed record. Three events are raised only through the public
 * RecordAdded, UnlockFailed and StateChanged methods. SafDatabase calls RecordAdded after a record
 * is stored, and SfcDaemon calls StateChanged or UnlockFailed after it tries to unlock a replayed
 * record. StoreAndForwardController subscribes to two of these events to keep the offline amount
 * total current.
 */
using Hermes;

namespace PellaRen.StoreAndForwardComponent
{
    public abstract class ISfcHandler<T, R>
    {
        public abstract ReplayResult<R> RunTransaction(SafRequestRecord safRequest, T request, bool forceToKeyed, bool archive);
        public abstract T DecodeRequest(byte[] request);
        public abstract R DecodeResponse(byte[] request);
        public abstract byte[] EncodeRequest(T request);
        public abstract byte[] EncodeResponse(R request);

        /// <summary>
        /// SfcDaemon calls Lock before each record in a replay pass and stops the whole pass if it
        /// returns false; when Lock succeeds it always calls Unlock afterwards.
        /// </summary>
        public abstract bool Lock();

        public abstract bool Unlock();

        public abstract bool IsShuttingDown();

        /// <summary>
        /// Gets the approved amount from a request's data
        /// </summary>
        /// <param name="data"></param>
        /// <returns>The approved amount from a request's data.</returns>
        public abstract decimal GetApprovedAmount(T data);

        #region invokes

        public delegate void RecordAddedEvent(T message);

        public event RecordAddedEvent ReportRecordAdded;
        public void RecordAdded(T message)
        {
            ReportRecordAdded?.Invoke(message);
        }

        public delegate void UnlockFailedEvent(R message);

        public event UnlockFailedEvent ReportUnlockFailed;
        public void UnlockFailed(R message)
        {
            ReportUnlockFailed?.Invoke(message);
        }

        public delegate void StateChangedEvent(T message, SafResponseStatus initialStatus, SafResponseStatus newStatus,
            bool replayScheduled);

        public event StateChangedEvent ReportStateChanged;
        public void StateChanged(T message, SafResponseStatus initialStatus, SafResponseStatus newStatus,
            bool replayScheduled)
        {
            ReportStateChanged?.Invoke(message, initialStatus, newStatus, replayScheduled);
        }

        #endregion
    }
}
