using System;
using System.IO;
using System.Threading;
using System.Timers;


namespace Atlas.PalEngine
{
    /// <summary>
    /// Named mutex across processes; on Unix-like systems a byte lock on a file named after the
    /// lock is also taken.
    /// </summary>
    class PalInterProcessLock
    {
        private Mutex _mutex;
        private FileStream _stream;
        private static bool _isUnixPlatform = IsUnixPlatform();

        private static bool IsUnixPlatform()
        {
            // we need to know if we're using mono, because of how file locks
            // behave on unix

            PlatformID platform = Environment.OSVersion.Platform;
            switch(platform) {
            case PlatformID.Unix:
            case PlatformID.MacOSX:
                return true;
            }
            // Value 128 is checked alongside Unix and MacOSX as a Unix-like platform.
            return (int)platform == 128;
        }


        public PalInterProcessLock(string name)
        {
            _mutex = new Mutex(false, name);

            // if on unix: open lock-file
            if(_isUnixPlatform) {
                // The lock file is opened once here and held for the object's lifetime; the name
                // is used as a file path.
                _stream = File.Open(name,
                    FileMode.OpenOrCreate,
                    FileAccess.Write,
                    FileShare.Write);
            }
        }


        ~PalInterProcessLock()
        {
            if(_isUnixPlatform && _stream != null) {
                _stream.Close();
            }
        }

        /// <summary>
        /// Counts down in 100 ms ticks on a timer thread, so that the file-lock retries share one
        /// overall timeout with the mutex wait.
        /// </summary>
        private sealed class CountDownTimer : IDisposable
        {
            private bool _disposedValue = false;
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
                get { return _remainingMilliseconds; }
                private set { _remainingMilliseconds = value; }
            }

            private void OnTimedEvent(object source, ElapsedEventArgs e)
            {
                RemainingMilliseconds -= 100;
                if (RemainingMilliseconds <= 0)
                    _timer.Stop();
            }
        }

        /// <summary>
        /// Returns true only when the mutex, and on Unix the file lock too, are both held; the
        /// caller must then call Release.
        /// </summary>
        public bool Lock(int timeoutInMilliseconds)
        {
            bool haveLock = false;
            using (var timer = new CountDownTimer(timeoutInMilliseconds))
            {
                try
                {
                    // wait for the mutex to become available
                    haveLock = _mutex.WaitOne(timeoutInMilliseconds, false);
                }
                catch (AbandonedMutexException)
                {
                    // In .NET, when a thread exits without releasing the mutex,
                    // the wait ends permitting future access and the framework throws this exception, useful for debugging.

                    haveLock = true;
                }
                catch
                {
                    haveLock = false;
                }

                // if we got the lock, the farce continues with unix.
                if (haveLock && _isUnixPlatform)
                {
                    haveLock = false;
                    bool tried = false;
                    // The mutex wait has already used part of the timer, so the file retries only
                    // get what remains.
                    while (!haveLock && (!tried || timeoutInMilliseconds == Timeout.Infinite || timer.RemainingMilliseconds > 0))
                    {
                        tried = true;
                        try
                        {
                            // try to lock the file
                            _stream.Lock(0, 1);
                            haveLock = true;
                        }
                        catch (IOException)
                        {
                            // lock is already taken, let's retry in 100ms
                            Thread.Sleep(100);
                        }
                        catch
                        {
                            haveLock = false;
                        }
                    }

                    // release in case we timed out
                    if (!haveLock)
                    {
                        // Gives the mutex back when the file lock was not obtained, so no
                        // half-taken lock stays held.
                        _mutex.ReleaseMutex();
                    }
                } // unix calisthenics
            } // end using(timer)

            return haveLock;
        }


        public void Release()
        {
            // if we are on Unix, unlock the file
            if(_isUnixPlatform) {
                // The file is unlocked before the mutex is released, the reverse of the order they
                // were taken.
                _stream.Unlock(0, 1);
            }
            _mutex.ReleaseMutex();
        }
    }
}
