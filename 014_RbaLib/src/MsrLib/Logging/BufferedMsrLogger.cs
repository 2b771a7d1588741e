/*
 * Filters messages by level on the caller's thread and hands them to a background thread, which
 * forwards them to an ISimpleMsrLogger2 sink so callers never wait on it. PostLogMessage and
 * Shutdown lock the same queue object. The shutdown flag and the queue's null end marker therefore
 * change together. Every message queued before Shutdown is still forwarded by the thread, and
 * later messages go straight to the sink on the caller's thread. The thread sends whatever has
 * piled up as one array call, and exceptions from the sink are discarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MsrLib.Logging
{
    public sealed class BufferedMsrLogger : IMsrLogger
    {
        private readonly ISimpleMsrLogger2 _simpleLogger;
        private IFormatProvider _formatProvider;
        private MsrLogLevel _logLevel;
        private CancelableQueue<MsrLogMessage> _queue;
        private bool _shutdown;
        private Thread _thread;

        public MsrLogLevel LogLevel { get { return _logLevel; } set { _logLevel = value; } }
        public IFormatProvider FormatProvider { get { return _formatProvider; } set { _formatProvider = value; } }

        public BufferedMsrLogger(ISimpleMsrLogger2 simpleLogger, MsrLogLevel initialLogLevel)
            : this(simpleLogger, initialLogLevel, null)
        {
        }

        public BufferedMsrLogger(ISimpleMsrLogger2 simpleLogger, MsrLogLevel initialLogLevel, IFormatProvider formatProvider)
        {
            if (simpleLogger == null)
                throw new ArgumentNullException("simpleLogger");
            _logLevel = initialLogLevel;
            _simpleLogger = simpleLogger;
            _formatProvider = formatProvider;
            _queue = new CancelableQueue<MsrLogMessage>();

            _thread = new Thread(BufferThreadProc);
            _thread.IsBackground = true;
            _thread.Name = "BufferedMsrLogger Processing Thread";
            _thread.Start();
        }

        /// <summary>
        /// A message passes when its level compares less than or equal to the configured level.
        /// </summary>
        public bool WillLog(MsrLogLevel level) { return level <= _logLevel; }

        public void LogMessage(MsrLogLevel level, string message)
        {
            if (WillLog(level))
                PostLogMessage(new MsrLogMessage(level, message));
        }

        public void LogMessage(MsrLogLevel level, string format, params object[] args)
        {
            // Formatting happens on the caller's thread and only after the level check. A null
            // FormatProvider makes String.Format use the current culture.
            if (WillLog(level))
                PostLogMessage(new MsrLogMessage(level, String.Format(FormatProvider, format, args)));
        }

        /// <summary>
        /// Exceptions from the sink are swallowed so that a failing sink cannot end the background
        /// thread.
        /// </summary>
        private void ForwardLogMessage(MsrLogMessage msg)
        {
            try { _simpleLogger.LogMessage(msg); }
            catch { }
        }

        private void ForwardLogMessage(MsrLogMessage[] msg)
        {
            try { _simpleLogger.LogMessage(msg); }
            catch { }
        }

        private void PostLogMessage(MsrLogMessage msg)
        {
            // The shutdown check and the enqueue share Shutdown's lock, so no message can be
            // queued behind the end marker, where it would never be read.
            lock (_queue)
            {
                if (_shutdown)
                {
                    ForwardLogMessage(msg);
                    return;
                }
                _queue.Enqueue(msg);
            }
        }

        /// <remarks>Because this is a special-purpose class, it ASSUMES CancelableQueue is NOT null
        /// on entry.</remarks>
        private void BufferThreadProc()
        {
            // Dequeue blocks until something arrives. It returns null only after CancelWaiters.
            // CancelableQueue puts the null back each time it is read, so the loop's end is seen
            // reliably.
            for (MsrLogMessage msg; (msg = _queue.Dequeue()) != null; )
            {
                // A zero timeout only checks for more waiting items. For example, with A, B and C
                // queued, A and B are taken here, C is taken in the loop below, and the sink
                // receives [A, B, C] in one call.
                MsrLogMessage msg2 = _queue.TryDequeue(0);
                if (msg2 == null)
                    ForwardLogMessage(msg);
                else
                {
                    List<MsrLogMessage> entries = new List<MsrLogMessage>();
                    entries.Add(msg);
                    entries.Add(msg2);
                    while ((msg2 = _queue.TryDequeue(0)) != null)
                        entries.Add(msg2);
                    ForwardLogMessage(entries.ToArray());
                }
            }
        }

        public void Shutdown()
        {
            lock (_queue)
            {
                if (_shutdown)
                    return;
                _shutdown = true;
                // The null end marker lands behind every message already queued, so the thread
                // forwards all of them before it exits.
                _queue.CancelWaiters();
            }
            // Joining outside the lock lets other threads keep posting during the drain; their
            // messages go directly to the sink. A second Shutdown returns early without joining.
            _thread.Join();
        }
    }
}
