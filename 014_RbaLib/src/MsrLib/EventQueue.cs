/*
 * Holds the thread bookkeeping shared by the event queues: a running flag, the thread currently
 * treated as the dispatcher, and the disposable Lock token that SeizeDispatchThread hands out.
 * Disposing a token in the acquired state calls ResumeQueue, so the holder must dispose it to let
 * queued events flow again.
 */
using System;
using System.Threading;
using MsrLib.Logging;

namespace MsrLib {
    internal abstract class EventQueue
    {
        /// <summary>
        /// Returns one shared instance whose owner is null. Dispose never touches the owner for
        /// this state, because it calls ResumeQueue only for the acquired state.
        /// </summary>
        public static EventQueue.Lock CreateFailedLock()
        {
            return __failedLock;
        }

        public sealed class Lock : IDisposable
        {
            private readonly int LockState;
            private readonly EventQueue _owner;

            public bool IsLockAcquired
            {
                get
                {
                    // AlreadyOnThread (-1) also counts as acquired, so nested callers on the
                    // dispatch thread proceed, but only the Acquired token resumes the queue on
                    // Dispose.
                    return LockState != LockState_NotAcquired;
                }
            }

            internal Lock (EventQueue owner, int lockState)
            {
                _owner = owner;
                LockState = lockState;
            }

            public void Dispose()
            {
                if (LockState == LockState_Acquired)
                    _owner.ResumeQueue();
            }
        }


        protected abstract void ResumeQueue();

        #region Thread handling

        protected bool _threadRunning;
        /// <summary>
        /// Compared by reference against Thread.CurrentThread; null means no thread currently holds
        /// the dispatch role.
        /// </summary>
        protected Thread _managedThread;

        protected void SetActiveThread()
        {
            _managedThread = Thread.CurrentThread;
        }

        protected void ClearActiveThread()
        {
            _managedThread = null;
        }

        /// <summary>
        /// Marks or unmarks the current thread as the dispatcher without taking the queue's lock or
        /// checking _threadRunning.
        /// </summary>
        public void DangerousSetActiveThread()
        {
            SetActiveThread();
        }

        public void DangerousClearActiveThread()
        {
            ClearActiveThread();
        }

        protected bool IsRunningOnDispatchThread()
        {
            return object.ReferenceEquals (_managedThread, Thread.CurrentThread);
        }

        /// <summary>True on the thread that currently runs the queue's events or holds its lock.</summary>
        public bool IsOnDispatchThread
        {
            get { return IsRunningOnDispatchThread(); }
        }

        public void VerifyRunningOnQueueThread(IMsrLogger logger)
        {
        }

        protected const int LockState_AlreadyOnThread = -1; // owning thread already owns the lock
        protected const int LockState_NotAcquired = 0;      // shouldn't make progress through whatever logic requires the lock
        protected const int LockState_Acquired = 1;         // OK to make progress

        private static readonly EventQueue.Lock __failedLock = new EventQueue.Lock (null, LockState_NotAcquired);

        #endregion Thread handling

    }
}
