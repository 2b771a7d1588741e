/*
 * Provides a named lock shared between processes. Lock takes a named Mutex and, on Unix, also a
 * one-byte lock on a file opened under the same name; Release frees the file lock and then the
 * mutex. A CountDownTimer started at the beginning of Lock bounds the total wait, so time spent on
 * the mutex is subtracted from the time left for the file lock.
 */
using System;
using System.IO;
using System.Threading;
using System.Timers;

namespace PellaRen.AssetManagement.Client
{
    class InterProcessLock
    {
        /// <summary>
        /// Counts a budget down in 100 ms steps on a timer thread and stops ticking once the budget
        /// reaches zero or below.
        /// </summary>
        sealed class CountDownTimer : IDisposable
        {
            bool _disposedValue;
            System.Timers.Timer _timer;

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
                if (_disposedValue)
                    return;

                _timer.Stop();
                _timer.Dispose();
                _timer = null;

                _disposedValue = true;
            }

            public int RemainingMilliseconds { get; private set; }

            void OnTimedEvent(Object source, ElapsedEventArgs e)
            {
                RemainingMilliseconds -= 100;
                if (RemainingMilliseconds <= 0)
                    _timer.Stop();
            }
        }

        Mutex _mutex;
        FileStream _stream;

        public InterProcessLock(string name)
        {
            _mutex = new Mutex(
                false,
                name);

            if (Common.IsUnixPlatform)
            {
                // On Unix the name is also used as a file path, and a byte-range lock on this file
                // is taken in addition to the mutex.
                _stream = File.Open(name, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write);
            }
        }

        ~InterProcessLock()
        {
            if (Common.IsUnixPlatform)
            {
                _stream?.Close();
            }
        }

        public bool Lock(int timeoutInMilliseconds)
        {
            bool locked = false;

            using (CountDownTimer countdown = new CountDownTimer(timeoutInMilliseconds))
            {
                try
                {
                    locked = _mutex.WaitOne(timeoutInMilliseconds, false);
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex is still granted to the waiting thread, so it counts as
                    // acquired.
                    locked = true;
                }
                catch
                {
                    locked = false;
                }

                if (locked)
                {
                    if (Common.IsUnixPlatform)
                    {
                        try
                        {
                            locked = false;
                            // Retries every 100 ms on IOException until the shared budget runs
                            // out. For example, a 1000 ms timeout with the mutex taken after about
                            // 300 ms leaves roughly seven attempts.
                            while (!locked && countdown.RemainingMilliseconds > 0)
                            {
                                try
                                {
                                    _stream.Lock(0, 1);
                                    locked = true;
                                }
                                catch (IOException)
                                {
                                    // so far only retry if the exception is thrown
                                    Thread.Sleep(100);
                                }
                                catch
                                {
                                    locked = false;
                                }
                            }
                        }
                        finally
                        {
                            // If the file lock fails, the mutex is released, so a false result
                            // leaves the caller holding neither.
                            if (!locked)
                                _mutex.ReleaseMutex();
                        }
                    }
                }
            }

            return locked;
        }

        /// <summary>
        /// Call only after Lock returned true, and on the same thread, since a Mutex can only be
        /// released by its owning thread.
        /// </summary>
        public void Release()
        {
            if (Common.IsUnixPlatform)
            {
                _stream.Unlock(0, 1);
            }

            _mutex.ReleaseMutex();
        }
    }
}
