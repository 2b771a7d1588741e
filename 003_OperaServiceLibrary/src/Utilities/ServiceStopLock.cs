using System;
using System.Threading;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// Counts the requests in progress so a stopping service can refuse new ones and wait for the
    /// running ones. Each Lock hands out a handle that must be disposed when the request ends; once
    /// InitiateShutdown has run, handles still count but report IsShutdown.
    /// </summary>
    public class ServiceStopLock
    {
        private readonly object _sync = new object();
        private readonly ManualResetEvent _idle = new ManualResetEvent(true);
        private int _activeLockCount;
        private bool _isShutdown;

        /// <summary>
        /// The number of handles handed out and not yet disposed.
        /// </summary>
        public int ActiveLockCount
        {
            get { lock (_sync) { return _activeLockCount; } }
        }

        /// <summary>
        /// Marks the lock as shut down and returns how many requests are still running.
        /// </summary>
        public int InitiateShutdown()
        {
            lock (_sync)
            {
                _isShutdown = true;
                return _activeLockCount;
            }
        }

        /// <summary>
        /// Waits until no handle is held; the timeout is in milliseconds, -1 waits for ever.
        /// </summary>
        public bool WaitOne(int millisecondsTimeout)
        {
            return _idle.WaitOne(millisecondsTimeout);
        }

        public LockHandle Lock()
        {
            lock (_sync)
            {
                _activeLockCount++;
                _idle.Reset();
                return new LockHandle(this, _isShutdown);
            }
        }

        private void Release()
        {
            lock (_sync)
            {
                if (--_activeLockCount == 0)
                {
                    _idle.Set();
                }
            }
        }

        /// <summary>
        /// One held lock. IsShutdown tells whether the service was stopping when it was taken.
        /// </summary>
        public struct LockHandle : IDisposable
        {
            private ServiceStopLock _owner;

            internal LockHandle(ServiceStopLock owner, bool isShutdown)
            {
                _owner = owner;
                IsShutdown = isShutdown;
            }

            public bool IsShutdown { get; }

            public void Dispose()
            {
                _owner?.Release();
                _owner = null;
            }
        }
    }
}
