/*
 * WelsaLorLogger filters messages by level and may copy them to a main logger and a console sink.
 * It writes Critical messages to the Windows event log and queues every accepted message for its
 * own background thread, which appends timestamped lines to a daily file. Producers enqueue under
 * a lock on the queue and set a ManualResetEvent. The thread drains the queue, resets the event
 * and writes outside the lock. After Dispose stops the thread, messages are written on the
 * caller's thread. LanePrefixLogger adds a lane tag and forwards to another logger.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Threading;
using MsrLib.Logging;

namespace WelsaLor.Logging {
    public class WelsaLorLogger : MsrLib.Logging.IMsrLogger, IDisposable {
        /// <summary>
        /// Static, so one value applies to copying from every subordinate logger.
        /// </summary>
        static MsrLogLevel _mirrorThreshold = MsrLogLevel.Notice;
        public static MsrLogLevel MirrorThreshold {
            get { return WelsaLorLogger._mirrorThreshold; }
            set { WelsaLorLogger._mirrorThreshold = value; }
        }

        private MsrLogLevel _threshold;
        /// <summary>
        /// WillLog accepts a level whose value is at or below this threshold.
        /// </summary>
        public MsrLogLevel LogThreshold {
            get { return _threshold; }
            set { _threshold = value; }
        }

        private string _subname;
        /// <summary>
        /// Every constructed logger is added here so ShutdownLoggers can dispose them; nothing
        /// removes entries.
        /// </summary>
        private static List<WelsaLorLogger> _loggers = new List<WelsaLorLogger>();
        public readonly string evtLogsrc = "FCCClient";
        public readonly string evtLogEvt = "FCCClient Error";
        public readonly string evtLogType = "Application";
        public readonly int evtLogID = 254;

        private bool _isMain;
        LogFileManager mgr;
        LogFileWriter w;

        public IConsoleLogger ConsoleLogger;

        public WelsaLorLogger(string subname, MsrLogLevel logThreshold, bool isMain) {
            _subname = subname;
            _threshold = logThreshold;

            // Each logger reads the configuration again. A bad setting or a failed directory
            // creation throws from the constructor before the thread starts.
            var cfg = LogFileManagerConfig.GetConfig();
            mgr = new LogFileManager(cfg);
            _isMain = isMain;
            if (!Directory.Exists(cfg.LogDir))
            {
                Directory.CreateDirectory(cfg.LogDir);
            }
            // The date is filled in by LogFileWriter at each write. With the default base name
            // "FCC-client", the manager's "FCC-client-*" search matches the files of a logger
            // whose subname is "client".
            var fileBaseName = Path.Combine(cfg.LogDir, "FCC-" + subname + "-{0:yyyy-MM-dd}.log");
            w = new LogFileWriter(fileBaseName);

            // The startup line is written synchronously, before the background thread exists.
            var buffer = new LogFileBuffer(w);
            buffer.AddMessage(new QueuedMessage("Starting up '" + subname + "' logger"));
            buffer.Write();

            _logMessageSignal = new ManualResetEvent(false);
            _logThread = new Thread(LogThreadProc);
            _logThread.Name = "Log Thread - " + subname;
            _logThread.Start();

            lock (_loggers)
            {
                // If several loggers are created with isMain set, the last one becomes the target
                // for copied messages.
                if (isMain) _mainLogger = this;
                _loggers.Add(this);
            }
        }

        /// <summary>
        /// The time is taken when the message is created, so lines show when a message was logged,
        /// not when it reached the file.
        /// </summary>
        struct QueuedMessage {
            public DateTime Stamp;
            public string Message;
            public QueuedMessage(string message) {
                Stamp = DateTime.Now;
                Message = message;
            }
        }
        /// <summary>
        /// A struct holding references: copies share the same StringBuilder and writer.
        /// </summary>
        struct LogFileBuffer {
            readonly LogFileWriter w;
            readonly StringBuilder sb;
            public LogFileBuffer(LogFileWriter w) {
                this.w = w;
                this.sb = new StringBuilder();
            }

            public void AddMessage(QueuedMessage next_message) {
                // Produces "[yyyy-MM-dd HH:mm:ss] message" followed by a line break.
                sb.AppendFormat("[{0:yyyy-MM-dd HH:mm:ss}] ", next_message.Stamp).AppendLine(next_message.Message);
            }
            public int Length {
                get { return sb.Length; }
            }

            /// <summary>
            /// Uses Write, not WriteLine, because each added message already ends with a line
            /// break.
            /// </summary>
            public void Write() {
                var msg = sb.ToString();
                w.Write(msg);
            }
        }
        private Queue<QueuedMessage> _logMessageQueue = new Queue<QueuedMessage>();
        private volatile ManualResetEvent _logMessageSignal;
        private Thread _logThread;
        private static WelsaLorLogger _mainLogger;

        /// <summary>
        /// The event is copied into a local so the thread can finish one last drain after Dispose
        /// clears the field.
        /// </summary>
        void LogThreadProc() {
            var signal = _logMessageSignal;
            while (signal != null) {
                signal.WaitOne();
                var buffer = new LogFileBuffer(w);
                lock (_logMessageQueue) {
                    while (_logMessageQueue.Count > 0) {
                        var next_message = _logMessageQueue.Dequeue();
                        buffer.AddMessage(next_message);
                    }
                    // A null field means Dispose ran. Messages queued before that were drained in
                    // this pass, so the loop writes them and then ends.
                    if (_logMessageSignal == null) {
                        signal.Close();
                        signal = null;
                    }
                    else {
                        // allow more messages to write to queue
                        signal.Reset();
                    }
                }
                // Only the main logger triggers file cleanup. It runs before the write and is
                // limited to once every 12 hours by the manager.
                if (buffer.Length != 0) {
                    if (_isMain && mgr != null)
                        mgr.CleanOldLogFiles();
                    try {
                        buffer.Write();
                    }
                    catch {
                        // sorry, unable to log right now 
                    }
                }
            }
        }

        #region IMsrLogger

        public void LogMessage(MsrLogLevel level, string format, params object[] args) {
            if (WillLog(level)) {
                DoLogMessage(level, String.Format(format, args));
            }
        }

        public void LogMessage(MsrLogLevel level, string message) {
            if (WillLog(level)) {
                DoLogMessage(level, message);
            }
        }

        public bool WillLog(MsrLogLevel level) {
            return level <= LogThreshold;
        }

        #endregion

        void DoLogMessage(MsrLogLevel level, string message) {
            // A copy goes to the main logger only when this logger is not the main one, the main
            // logger exists and accepts the level, and the level passes MirrorThreshold. The copy
            // is queued on the main logger with the subname as a prefix.
            if (!_isMain && _mainLogger != null && _mainLogger.WillLog(level) && level <= MirrorThreshold) {
                _mainLogger.LogMessage(level, "[" + _subname + "] " + message);
            }
            IConsoleLogger cl = ConsoleLogger;
            if (cl != null) { cl.LogMessage(_subname, message); }
            // Creating an event source needs admin rights. Without them, the event log entry is
            // skipped and the message still reaches the file.
            try {
                if (level == MsrLogLevel.Critical && !EventLog.SourceExists(evtLogsrc)) {
                    EventLog.CreateEventSource(evtLogsrc, evtLogType);
                }
                if (level == MsrLogLevel.Critical) {
                    EventLog.WriteEntry(evtLogsrc, message, EventLogEntryType.Error, evtLogID);
                }
            }
            catch {
                // event log unavailable; the message is still queued for the file below
            }
            var msg = new QueuedMessage(message);
            lock (_logMessageQueue) {
                // Checked under the lock Dispose uses, so no message can be queued after the
                // thread's final drain.
                if (_disposed) {
                    // No background thread is running. Log the message on the current thread 
                    var buffer = new LogFileBuffer(w);
                    buffer.AddMessage(msg);
                    buffer.Write();
                    return;
                }
                _logMessageQueue.Enqueue(msg);
                _logMessageSignal.Set();
            }
        }

        /// <summary>
        /// Disposes loggers in reverse creation order. Reverse changes the list in place, so a
        /// second call walks it in the other order.
        /// </summary>
        public static void ShutdownLoggers() {
            lock (_loggers) {
                _loggers.Reverse();
                foreach (var logger in _loggers) {
                    logger.Dispose();
                }
            }
        }

        bool _disposed = false;
        #region IDisposable
        /// <summary>
        /// Runs once. The Join happens outside the lock so the thread can take the queue lock for
        /// its final drain.
        /// </summary>
        public void Dispose() {
            bool doDispose = false;
            lock (_logMessageQueue) {
                if (!_disposed) {
                    doDispose = _disposed = true;
                    _logMessageSignal.Set();
                    _logMessageSignal = null;
                }
            }
            if (doDispose) {
                _logThread.Join();
            }
        }
        #endregion
    }

    public class LanePrefixLogger : MsrLib.Logging.IMsrLogger {
        private readonly MsrLib.Logging.IMsrLogger _inner;
        private readonly string _logPrefix;

        public LanePrefixLogger(int laneId, MsrLib.Logging.IMsrLogger inner) {
            // Example: lane 3 gives the prefix "[Lane 3] ".
            _logPrefix = string.Format("[Lane {0}] ", laneId);
            _inner = inner;
        }

        #region IMsrLogger

        public void LogMessage(MsrLogLevel level, string format, params object[] args) {
            // The prefix is joined to the format string, not the formatted text, and the inner
            // logger then formats with args.
            _inner.LogMessage(level, _logPrefix + format, args);
        }

        public void LogMessage(MsrLogLevel level, string message) {
            _inner.LogMessage(level, _logPrefix + message);
        }

        /// <summary>
        /// No level check of its own; the decision comes entirely from the inner logger.
        /// </summary>
        public bool WillLog(MsrLogLevel level) {
            return _inner.WillLog(level);
        }

        #endregion
    }
}
