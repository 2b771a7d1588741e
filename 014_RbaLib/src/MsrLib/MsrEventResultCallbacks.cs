/*
 * Base for event callbacks that carry a typed result. A subclass stores its outcome through
 * SetResult, which also completes the event in one locked step, while the base class handles
 * interruption, abort and completion notification. Interruption is always enabled for these
 * events.
 */
using System;
using MsrLib.Logging;

namespace MsrLib
{
    /// <summary>
    /// Specializations of MsrEventCallbacks which will report back a result.
    /// </summary>
    /// <typeparam name="T">Type of the result</typeparam>
    internal abstract class MsrEventResultCallbacks<T> : MsrEventInternalCallbacks
    {
        protected bool _resultSet = false;
        protected T _result;

        protected MsrEventResultCallbacks(IMsrOperation ownerOperation, IMsrLogger logger)
            : base(ownerOperation, logger, true)
        {
        }

        /// <summary>
        /// Accepts a result only while the event is Waiting or Interrupted. Unlike Complete, a
        /// second call after completion throws instead of returning quietly.
        /// </summary>
        protected void SetResult(T result, string methodName)
        {
            lock (SyncRoot)
            {
                var rollbackState = this.EventState;
                if (rollbackState == MsrEventState.Interrupted || rollbackState == MsrEventState.Waiting)
                {
                    this._resultSet = true;
                    this._result = result;
                    this._eventState = MsrEventState.Complete;
                    TryRaiseEventComplete(null, rollbackState);
                }
                else
                {
                    throw new System.InvalidOperationException(methodName + " called on invalid event state " + EventState.ToString());
                }
            }
        }
    }
}
