using System;
using System.Threading;

namespace WelsaLor
{
    /// <summary>
    /// Defines a mutex/semaphore style object which can be checked and owned by a single thread.
    /// </summary>
    public sealed class SusannaLaneLock:IDisposable
    {
        /// <summary>
        /// An initial and maximum count of one makes this a single-owner lock. It is not reentrant,
        /// so a second TryLock from the same owner waits like anyone else.
        /// </summary>
        private SemaphoreSlim _mutex = new SemaphoreSlim(1,1);

        private string _currentOwner;
        /// <summary>
        /// The current owner of this lock.  Read-only.
        /// </summary>
        public string CurrentLockOwner { get { return _currentOwner; } }
        /// <summary>
        /// Attempts to obtain the lock for the current reader.
        /// </summary>
        /// <param name="ownerName">The name to associate with this lock</param>
        /// <param name="timeout">The timout on the asquisition of the lock.</param>
        /// <returns>A returned 'LockHandle' object is not neccesarily the owner of the lock, inspect it to determine an outcome</returns>
        /// <see cref="SusannaLaneLock.LockHandle"/>
        public LockHandle TryLock(string ownerName, int timeout)
        {
            // A timeout of -1 waits forever and 0 returns immediately. If the lock is not
            // acquired, the handle is still returned, but with IsOwner false.
            bool acquired = _mutex.Wait(timeout);
            if (acquired)
            {
                _currentOwner = ownerName;
            }
            return new LockHandle(this, acquired);
        }

        /// <summary>
        /// Returns a handle that never owns the lock, for callers that want a uniform denied
        /// result.
        /// </summary>
        public LockHandle FailLock()
        {
            return new LockHandle(this, false);
        }

        /// <summary>
        /// The lock handle is a disposable object providing access to the parent SusannaLaneLock object and
        /// wether or not this handle is allowed to write a lane.
        /// </summary>
        public class LockHandle:IDisposable
        {
            private readonly SusannaLaneLock _lock;
            private bool _isOwner;

            internal LockHandle(SusannaLaneLock parentLock, bool isOwner)
            {
                this._lock = parentLock;
                this._isOwner = isOwner;
            }

            /// <summary>
            /// The parent LaneLock;
            /// </summary>
            public SusannaLaneLock Lock { get { return _lock; } }
            /// <summary>
            /// Is the owner of this lock.  If so, writes to the lane are permitted.
            /// </summary>
            public bool IsOwner { get { return _isOwner; } }

            /// <summary>
            /// Releases the lock IF the handle is the owner.
            /// </summary>
            public void Dispose()
            {
                if (this._isOwner)
                {
                    // Clearing the flag first makes a second Dispose a no-op, so the semaphore is
                    // never released twice.
                    this._isOwner = false;
                    // The owner name is captured before releasing. The CompareExchange clears it
                    // only if no new owner has taken the lock in the meantime.
                    string currentOwner = _lock._currentOwner;
                    _lock._mutex.Release();
                    Interlocked.CompareExchange(ref this._lock._currentOwner, null, currentOwner);
                }
            }
        }

        public void Dispose()
        {
            _mutex.Dispose();
        }
    }
}
