/*
 * Queues level-filtered messages from any thread and forwards them to an ISimpleMsrLogger on a
 * background thread. The queue and a manual-reset event are both guarded by locking the event
 * object. LogMessage sets the event; SafeDequeue resets it when it takes the last item. Dispose
 * nulls the queue and signals, after which the thread closes the event and exits. Messages still
 * queued at that point are not forwarded. As a MarshalByRefObject, the logger can be called
 * through a remoting proxy.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace MsrLib.Logging
{
    public sealed class RemoteMsrLogger : MarshalByRefObject, IMsrLogger, IDisposable
    {
        private readonly ISimpleMsrLogger _simpleLogger;
        private MsrLogLevel _logLevel;
        private ManualResetEvent _queueSignal;
        private Queue<LogMessageEntry> _queue;
        private Thread _thread;

        public MsrLogLevel LogLevel { get { return _logLevel; } set { _logLevel = value; } }

        public RemoteMsrLogger(ISimpleMsrLogger simpleLogger, MsrLogLevel initialLogLevel)
        {
            if (simpleLogger == null)
                throw new ArgumentNullException("simpleLogger");
            _logLevel = initialLogLevel;
            _simpleLogger = simpleLogger;
            _queueSignal = new ManualResetEvent(false);
            _queue = new Queue<LogMessageEntry>();
            _thread = new Thread(LogThreadProc);
            _thread.Name = "RemoteMsrLogger";
            _thread.IsBackground = true;
            _thread.Start();
        }

        public bool WillLog(MsrLogLevel level) { return level <= _logLevel; }

        public void LogMessage(MsrLogLevel level, string message)
        {
            if (WillLog(level))
            {
                // After Dispose, the null queue causes an ObjectDisposedException instead of an
                // enqueue.
                lock (_queueSignal)
                {
                    if (_queue == null)
                        throw new ObjectDisposedException("RemoteMsrLogger");
                    _queue.Enqueue(new LogMessageEntry(level, message));
                    _queueSignal.Set();
                }
            }
        }

        public void LogMessage(MsrLogLevel level, string format, params object[] args)
        {
            // The null provider makes String.Format use the current culture. WillLog is checked
            // again by the string overload, which changes nothing.
            if (WillLog(level))
                LogMessage(level, String.Format(null, format, args));
        }

        /// <summary>
        /// Returns null when the logger is disposed or the queue is empty. The reset in finally
        /// still runs under the lock, so a concurrent LogMessage cannot set the event between this
        /// check and the reset and then be missed.
        /// </summary>
        private LogMessageEntry? SafeDequeue()
        {
            lock (_queueSignal)
            {
                if (_queue == null)
                    return null;
                if (_queue.Count == 0)
                    return null;
                try
                {
                    return _queue.Dequeue();
                }
                finally
                {
                    if (_queue.Count == 0)
                        _queueSignal.Reset();
                }
            }
        }

        private void LogThreadProc()
        {
            for (; ; )
            {
                // Because the event is manual-reset, it stays signaled while items remain and the
                // wait returns at once.
                _queueSignal.WaitOne();
                // Reading _queue under the lock keeps this check consistent with Dispose. Close
                // runs only here, on the logging thread, after Dispose has released the lock.
                lock (_queueSignal)   // Simplifies Dispose()
                {
                    if (_queue == null)
                    {
                        _queueSignal.Close();
                        return;
                    }
                }

                LogMessageEntry? entry;
                while ((entry = SafeDequeue()).HasValue)
                {
                    LogMessageEntry e = entry.Value;
                    // Exceptions from the sink are swallowed so the thread keeps running for later
                    // messages.
                    try { _simpleLogger.LogMessage(e.LogLevel, e.Message); }
                    catch { }
                }
            }
        }

        public void Dispose()
        {
            lock (_queueSignal)
            {
                // A second Dispose finds the queue already null and does nothing.
                if (_queue != null)
                {
                    _queue = null;
                    _queueSignal.Set();
                }
            }
        }

        /// <summary>
        /// A value type, which lets SafeDequeue signal "nothing available" with a null Nullable.
        /// </summary>
        struct LogMessageEntry
        {
            public MsrLogLevel LogLevel;
            public string Message;

            public LogMessageEntry(MsrLogLevel logLevel, string message)
            {
                LogLevel = logLevel;
                Message = message;
            }
        }
    }
 
}
