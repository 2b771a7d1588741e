using System;
using System.IO;
using System.Threading;
using System.Timers;

namespace Atlas.PalEngine
{
    /// <summary>
    /// This provides a wrapper over Mutex class for cross-platform(mono) support.
    /// </summary>
    internal class PalInterProcessLock
    {
        private static bool _isUnixPlatform = IsUnixPlatform();

        // Inter-process synchronization mutex.
        Mutex _mutex;

        // File lock for cross-platform(Mono) support.
        private FileStream _stream;
        
        public PalInterProcessLock(string name)
        {
            // A named mutex is shared by every process that opens the same name.
            _mutex = new Mutex(false, name);

            // On Unix the mutex is not relied on across processes, so a file with the same name is
            // opened and its first byte locked as well.
            if (_isUnixPlatform)
            {
                _stream = File.Open(name, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write);
            }
        }

        ~PalInterProcessLock()
        {
            if(_isUnixPlatform && _stream != null)
            {
                _stream.Close();
            }
        }

        /// <summary>
        /// Prevents spurious threads/processes from waiting for lock indefinitely.
        /// Returns true if lock is aquired, false if it times out.
        /// </summary>
        /// <param name="timeoutInMilliseconds">The timeout in milliseconds.</param>
        public bool Lock(int timeoutInMilliseconds)
        {
            var isTimedOut = false;
            // The countdown bounds the file-lock retry loop; it keeps running while the mutex wait
            // is in progress, so that wait eats into the same budget.
            using (var timeout = new CountDownTimer(timeoutInMilliseconds))
            {
                try
                {
                    // Passing false for exitContext keeps the wait from leaving the
                    // synchronization context.
                    isTimedOut = !_mutex.WaitOne(timeoutInMilliseconds, false);
                }
                catch (AbandonedMutexException)
                {
                    //Another thread acquired the ManagedMutex, but didn't release it
                    //before terminating. It did not finish working, but for our purposes
                    //it does not matter that it failed to release it properly.
                    isTimedOut = false;
                }
                catch
                {
                    // Any other failure while waiting counts as not acquired.
                    isTimedOut = true;
                }

                if (!isTimedOut && _isUnixPlatform)
                {
                    isTimedOut = true;
                    bool tried = false;
                    // File Locking is based on advisory record locking (flock) in Unix(i.e. Ubuntu)
                    while (isTimedOut && (!tried || timeoutInMilliseconds == Timeout.Infinite || timeout.RemainingMilliseconds > 0))
                    {
                        tried = true;
                        try
                        {
                            _stream.Lock(0, 1);
                            isTimedOut = false;
                        }
                        catch (IOException)
                        {
                            Thread.Sleep(100);
                        }
                        catch
                        {
                            // Any other exception ends the loop with the lock not taken.
                            isTimedOut = true;
                        }
                    }

                    // When the file lock cannot be had, the mutex taken above is given back so a
                    // false return never leaves it held.
                    if (isTimedOut)
                    {
                        _mutex.ReleaseMutex();
                    }
                }
            }
            return !isTimedOut;
        }

        /// <summary>
        /// Releases the lock.
        /// </summary>
        public void Release()
        {
            // The file unlock comes before the mutex release, mirroring the order used in Lock.
            if (_isUnixPlatform)
            {
                _stream.Unlock(0, 1);
            }

            _mutex.ReleaseMutex();
        }

        private static bool IsUnixPlatform()
        {
            // Only the platform values 4, 6 and 128 are treated as Unix.
            int platform = (int)Environment.OSVersion.Platform;
            return (platform == 4) || (platform == 6) || (platform == 128);
        }

        /// <summary>
        /// Decrements a counter by 100 on every timer tick until it reaches zero or below. Example:
        /// 1000 ms allows about ten ticks.
        /// </summary>
        private sealed class CountDownTimer : IDisposable
        {
            private bool _disposedValue; // To detect redundant calls
            private int _remainingMilliseconds;
            private System.Timers.Timer _timer;

            public CountDownTimer(int milliseconds)
            {
                RemainingMilliseconds = milliseconds;

                _timer = new System.Timers.Timer(100);
                _timer.Elapsed += OnTimedEvent;
                _timer.AutoReset = true;
                _timer.Enabled = true;
                _timer.Start();
            }

            ~CountDownTimer()
            {
                Dispose();
            }
            public void Dispose()
            {
                if (_disposedValue) return;
                _timer.Stop();
                _timer.Dispose();
                _timer = null;
                _disposedValue = true;
            }

            public int RemainingMilliseconds
            {
                get
                {
                    return _remainingMilliseconds;
                }
                private set
                {
                    _remainingMilliseconds = value;
                }
            }

            private void OnTimedEvent(object source, ElapsedEventArgs e)
            {
                // This runs on a timer thread while Lock reads the value from the caller's thread.
                RemainingMilliseconds -= 100;
                if (RemainingMilliseconds <= 0)
                {
                    _timer.Stop();
                }
            }
        }
    }
}
