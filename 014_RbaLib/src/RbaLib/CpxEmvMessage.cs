/*
 * Holds parsed EMV messages and the outcome of handling an async one. The sync and async message
 * classes are plain field holders, with an offset (and, for async, a count) alongside their byte
 * data. AsyncMessageResult pairs a success flag with an optional callback.
 * AsyncMessageProcessResult wraps that result and keeps the message only when a callback exists,
 * so InvokePostAckCallback can later queue the callback on the thread pool with the message as its
 * state.
 */
using System.Threading;

namespace RbaLib
{
    internal class CpxEmvSyncMessage
    {
        public CpxEmvSyncFunction Function;
        public CpxEmvCommandStatus Status;
        public byte[] RawMessage;
        public int DataOffset;

        public CpxEmvSyncMessage()
        {
        }
    }

    internal class CpxEmvAsyncMessage
    {
        public CpxEmvAsyncFunction Function;
        public CpxEmvAsyncMessageStatus Status;
        public VegaEmvService Service;
        public VegaEmvReason Reason;
        public byte[] Data;

        public int DataOffset;
        public int DataCount;

        public CpxEmvAsyncMessage()
        {
        }
    }

    internal struct AsyncMessageProcessResult
    {
        /// <summary>
        /// Carries no callback, so invoking the post-ack step on it does nothing.
        /// </summary>
        public static AsyncMessageProcessResult InternalSuccess => new AsyncMessageProcessResult(AsyncMessageResult.Success, null);

        private readonly AsyncMessageResult OriginalResult;
        private readonly CpxEmvAsyncMessage Message;

        /// <summary>
        /// Status comes out true even when callback is null, because that AsyncMessageResult
        /// constructor always sets it; without a callback the message is dropped.
        /// </summary>
        public AsyncMessageProcessResult(WaitCallback callback, CpxEmvAsyncMessage message)
        {
            OriginalResult = new AsyncMessageResult(callback);
            Message = callback != null ? message : null;
        }

        public AsyncMessageProcessResult(AsyncMessageResult callbackResult, CpxEmvAsyncMessage message)
        {
            OriginalResult = callbackResult;
            if (callbackResult.PostAckCallback != null)
                Message = message;
            else
                Message = null;
        }

        public bool Success => OriginalResult.Status;

        /// <summary>
        /// Runs the callback on a thread-pool thread, so this returns before the callback finishes;
        /// nothing is queued when there is no callback.
        /// </summary>
        public void InvokePostAckCallback()
        {
            if (OriginalResult.PostAckCallback != null)
                ThreadPool.QueueUserWorkItem(OriginalResult.PostAckCallback, Message);
        }
    }

    /// <summary>
    /// A default instance has Status false and no callback, the same as Failure.
    /// </summary>
    internal struct AsyncMessageResult
    {
        public static AsyncMessageResult Success => new AsyncMessageResult(true, null);

        public static AsyncMessageResult Failure => new AsyncMessageResult(false, null);

        public readonly bool Status;
        public readonly WaitCallback PostAckCallback;

        public AsyncMessageResult(bool status, WaitCallback postAckCallback)
        {
            Status = status;
            PostAckCallback = postAckCallback;
        }

        public AsyncMessageResult(bool status)
            : this(status, null)
        {
        }

        /// <summary>
        /// A callback given alone implies success.
        /// </summary>
        public AsyncMessageResult(WaitCallback postAckCallback)
            : this(true, postAckCallback)
        {
        }
    }
}
