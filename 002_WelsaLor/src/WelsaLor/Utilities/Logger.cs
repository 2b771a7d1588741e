/*
 * Queues XML log records and, on the consumer side of a producer/consumer queue, hands each one to
 * a chain of console, file, web and database sinks. Callers either fill a LogEntry themselves or
 * let a LogMessage overload build one. Logger.EndMessage filters the entry by level, converts it
 * to a QueuedLogEvent carrying timing cookies, and queues it. ProcessWorkItem later pretty-prints
 * the XML and invokes the combined LogSink delegate. Log files are keyed by event type, roll over
 * by day and size, and are zipped or deleted as they age. Timing goes to an optional listener
 * through LoggerEventListenerHelper, and failed writes fall back to a "backup" file and the event
 * log.
 */
using Hermes;
using MsrLib.Logging;
using WelsaLor.Logging;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Xml;
using PellaRen.Components.OfflineTracker;
using WelsaLor.TOR;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// Builds one log record in two parts. Attributes go into a dictionary that becomes the root
    /// element's attributes, while body text is written into an in-memory UTF-8 stream. EndMessage
    /// joins the two into a single XML string.
    /// </summary>
    public class LogEntry
    {
        /// <summary>
        /// Keyed by attribute name, so setting the same name twice keeps only the last value; this
        /// is how an added "type" pair replaces the one set in the constructor.
        /// </summary>
        private Dictionary<string, string> attributes = new Dictionary<string, string>();
        private MsrLogLevel _logLevel = MsrLogLevel.Debug;
        public MsrLogLevel LogLevel { get { return _logLevel; } internal set { _logLevel = value; } }
        /// <summary>
        /// When true, Logger.EndMessage drops the entry, but only after the level check has passed.
        /// </summary>
        public bool DontLog { get; set; }
        /// <summary>
        /// Copied into QueuedLogEvent.type, which FileSink uses as the key into its table of log
        /// files. It stays "default" unless a caller changes it, and it is independent of the
        /// "type" attribute.
        /// </summary>
        public string LogType { get; set; }
        StreamWriter sw;
        MemoryStream ms;
        private string rootName;



        /// <summary>
        /// The type argument becomes the root's type attribute, which DatabaseSink reads back; the
        /// timestamp is taken once here, at creation rather than at queuing.
        /// </summary>
        public LogEntry(string type, string rootName = "LogEntry")
        {
            LogType = "default";
            DontLog = false;
            ms = new MemoryStream();
            sw = new StreamWriter(ms, Encoding.UTF8);
            AddAttribute("type", type);
            AddAttribute("timeStamp", DateTime.Now);
            this.rootName = rootName;
        }
        /// <summary>
        /// A fixed, sortable layout with milliseconds, used for every timestamp that LogEntry
        /// writes.
        /// </summary>
        static string timeFormat = "yyyy-MM-dd HH:mm:ss.fff";
        /// <summary>
        /// Takes alternating name and value items: ("a","1","b","2") sets a="1" and b="2". A null
        /// or empty array does nothing.
        /// </summary>
        public void AddAttributes(params string[] pairs)
        {
            if (pairs == null || pairs.Length == 0)
                return;

            for (int i = 0; i < pairs.Length; i += 2)
                AddAttribute(pairs[i], pairs[i + 1]);
        }
        public void AddAttribute(string attribute, string value)
        {
            attributes[attribute] = value;
        }
        public void AddAttribute(string attribute, DateTime value)
        {
            attributes[attribute] = value.ToString(timeFormat, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Flushes the writer so buffered body text reaches the stream, rewinds, and reads the
        /// whole body back. The body is then wrapped in the root element: type "X", timeStamp "T"
        /// and body B give &lt;LogEntry type="X" timeStamp="T"&gt;B&lt;/LogEntry&gt; followed by
        /// CRLF. Attribute values are inserted exactly as stored.
        /// </summary>
        internal QueuedLogEvent EndMessage()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<" + rootName);
            foreach (KeyValuePair<string, string> kvp in attributes)
                sb.AppendFormat(" {0}=\"{1}\"", kvp.Key, kvp.Value);
            sb.Append(">");

            sw.Flush();
            ms.Position = 0;
            StreamReader reader = new StreamReader(ms);

            return new QueuedLogEvent()
            {
                message = sb.ToString() + reader.ReadToEnd() + string.Format("</{0}>\r\n", rootName),
                type = LogType,
            };
        }
        /// <summary>
        /// Appends one child element named by name, with its own timestamp. With skipHeader, a
        /// leading XML declaration is cut after its "?&gt;", so "&lt;?xml
        /// version="1.0"?&gt;&lt;a/&gt;" becomes "&lt;a/&gt;" before it is embedded. With encode,
        /// the text is first passed through XmlDocumentEx.GetInnerXml.
        /// </summary>
        public void LogMessage(string name, string message, bool encode = false, bool skipHeader = true)
        {
            if (skipHeader && message.StartsWith("<?xml"))
                message = message.Substring(message.IndexOf("?>", 1) + 2);
            if (encode)
                message = XmlDocumentEx.GetInnerXml(message);
            sw.Write(string.Format("<{0} timeStamp=\"{1}\">{2}</{0}>\r\n",
                name, DateTime.Now.ToString(timeFormat), message));
        }
        /// <summary>
        /// The exception is written before the level is raised to Critical and the entry is handed
        /// to the logger, because EndMessage snapshots the body and applies the level filter.
        /// </summary>
        public void LogMessageAndEmit(ILoggerInterface logger, Exception ex)
        {
            LogMessage(ex);
            this._logLevel = MsrLogLevel.Critical;
            logger.EndMessage(this);
        }
        public void LogMessage(Exception ex)
        {
            LogMessage("Exception", LogUtil.SerializeException(ex));
        }
        /// <summary>
        /// Writes the contents verbatim, with no wrapping element and no timestamp.
        /// </summary>
        public void LogMessage(string contents)
        {
            sw.Write(contents);
        }
    }
    /// <summary>
    /// Holds the stopwatch started for one stage. A default cookie has a null Chrono, but real
    /// cookies and the calls to Stop both occur only when the helper has a listener.
    /// </summary>
    public struct LogEventCookie
    {
        internal Stopwatch Chrono;
        internal Stopwatch Stop()
        {
            Chrono.Stop();
            return Chrono;
        }

        public LogEventCookie(Stopwatch chrono)
        {
            this.Chrono = chrono;
        }
    }
    /// <summary>
    /// Wraps an optional listener so callers never test it for null. Without a listener, every
    /// method does nothing and each starting method returns a default cookie. With a listener,
    /// starting methods return a running stopwatch, and completing methods stop that stopwatch and
    /// pass it on.
    /// </summary>
    public sealed class LoggerEventListenerHelper
    {
        private static LogEventCookie NullCookie { get { return new LogEventCookie(); } }
        private static LogEventCookie CreateCookie()
        {
            var chrono = new Stopwatch();
            chrono.Start();
            return new LogEventCookie(chrono);
        }
        private readonly ILoggerEventListener _eventListener;
        public LoggerEventListenerHelper(ILoggerEventListener eventListener)
        {
            this._eventListener = eventListener;
        }

        public void EventProcessingComplete(LogEventCookie cookie)
        {
            if (_eventListener != null)
                _eventListener.EventProcessingComplete(cookie.Stop());
        }

        public LogEventCookie EventProcessingStarting()
        {
            if (_eventListener != null)
                return CreateCookie();

            return NullCookie;
        }

        public LogEventCookie EventWriteStarting()
        {
            if (_eventListener != null)
                return CreateCookie();

            return NullCookie;
        }

        public void EventWrittenToDatabase(LogEventCookie cookie)
        {
            if (_eventListener != null)
                _eventListener.EventWrittenToDatabase(cookie.Stop());
        }

        public void EventWrittenToFile(LogEventCookie cookie)
        {
            if (_eventListener != null)
                _eventListener.EventWrittenToFile(cookie.Stop());
        }

        public void EventWrittenToWebService(LogEventCookie cookie)
        {
            if (_eventListener != null)
                _eventListener.EventWrittenToWebService(cookie.Stop());
        }

        public void ExceptionDuringLogging(string context, Exception ex)
        {
            if (_eventListener != null)
                _eventListener.ExceptionDuringLogging(context, ex);
        }

        public LogEventCookie LogEventCreated()
        {
            if (_eventListener != null)
                return CreateCookie();

            return NullCookie;
        }

        public void LogEventDequeued(LogEventCookie cookie)
        {
            if (_eventListener != null)
                _eventListener.LogEventDequeued(cookie.Stop());
        }

        public void LogEventFinished(LogEventCookie cookie)
        {
            if (_eventListener != null)
                _eventListener.LogEventFinished(cookie.Stop());
        }

        /// <summary>
        /// Unlike the other starting methods, this one also notifies the listener at once, before
        /// starting the timer that measures the wait in the queue.
        /// </summary>
        public LogEventCookie LogEventQueued()
        {
            if (_eventListener != null)
            {
                _eventListener.LogEventQueued();
                return CreateCookie();
            }
            return NullCookie;
        }
    }
    /// <summary>
    /// message holds the raw XML from LogEntry.EndMessage, and type holds the file key. doc and
    /// formattedMessage are filled in by ProcessWorkItem before any sink runs, so sinks can rely on
    /// formattedMessage but must allow doc to be null.
    /// </summary>
    public class QueuedLogEvent
    {
        public LogEventCookie CreationCookie, QueueCookie;
        public string message;
        public string type;
        public XmlDocumentEx doc;   // computed by logger; not part of the original logEvent
        public string formattedMessage; // ditto
    }
    /// <summary>
    /// Rollover state for one log key. MakeCurrentFileName rebuilds curFileName from baseFileName,
    /// the current day and counter; counter starts at 1 and grows when a file passes maxFileLength.
    /// </summary>
    internal class LogFile
    {
        internal string baseFileName;
        internal string curFileName;
        internal int counter = 1;
    }
    public class Logger : ProducerConsumerQueue<QueuedLogEvent>, IMsrLogger, Hermes.ILogger, PellaRen.Components.OfflineTracker.ISfcLogger, ILoggerInterface
    {
        // constructor time-saver
        public Logger(bool isDebug)
            : this(null, isDebug, null)
        {
            ;
        }
        private readonly LoggerEventListenerHelper _eventListener;
        /// <summary>
        /// eventLog and isDebug are static, so each new Logger overwrites the values that every
        /// instance and the static WriteEventLog use.
        /// </summary>
        private static EventLogWriter eventLog;
        /// <summary>
        /// Compared with FileInfo.Length, so the value is in bytes; the default is one million.
        /// </summary>
        private static int maxFileLength = ConfigurationManagerEx.GetIntSetting("logMaxFileLength", 1000000);
        private static bool isDebug;
        /// <summary>
        /// Configured in days and converted to hours, so the default of 7 gives 168 hours. A
        /// setting of 0 turns the archiving pass off; deletionLimit below works the same way for
        /// deletion.
        /// </summary>
        private TimeSpan archivalLimit = new TimeSpan(ConfigurationManagerEx.GetIntSetting("logArchivalInterval", 7) * 24, 0, 0);
        private TimeSpan deletionLimit = new TimeSpan(ConfigurationManagerEx.GetIntSetting("logDeleteInterval", 30) * 24, 0, 0);
        /// <summary>
        /// Maps an event type to its file. The key "default" receives entries whose LogType was
        /// never changed, and "backup" is used only by Backup.
        /// </summary>
        private Dictionary<string, LogFile> logFiles = new Dictionary<string, LogFile>();
        /// <summary>
        /// A multicast delegate built by AddSink; invoking it runs the sinks in the order they were
        /// added.
        /// </summary>
        private LogSink logSink;
        private IPAddress logServiceAddr;
        private string logServicePage;
        /// <summary>
        /// Log Threshold (MsrLogLevel) for this Logger instance.
        /// </summary>
        public MsrLogLevel LogThreshold { get; set; }

        /// <summary>
        /// Database that receives the records written by the database sink
        /// </summary>
        public ILogDatabase LogDatabase { get; set; }
        // NOTE: if logFileNames = null or length 0, we use config value of logFileName
        public Logger(ILoggerEventListener eventListener, bool isDebug, params string[] logFileNames)
        {
            Logger.isDebug = isDebug;
            this._eventListener = new LoggerEventListenerHelper(eventListener);
            this.maxQueueDepth = ConfigurationManagerEx.GetIntSetting("maxLoggingQueueDepth", 1000);

            if (isDebug && ConfigurationManagerEx.GetBooleanSetting("showConsole", true))
                AddSink(LogSinkType.Console);
            eventLog = new EventLogWriter(ConfigurationManagerEx.GetStringSetting("EventLogName", "FCCServerSvc"), "Application");
            if (logFileNames == null || logFileNames.Length == 0)
            {
                // configuration override
                string configFile = ConfigurationManagerEx.GetStringSetting("logFileName", "");
                if (!string.IsNullOrEmpty(configFile))
                    logFiles.Add("default", new LogFile() { baseFileName = configFile });
            }
            else
                // pairs of: (Context type, file name)
                for (int i = 0; i < logFileNames.Length; i += 2)
                    if (!string.IsNullOrEmpty(logFileNames[i + 1]))
                    {
                        LogFile lf = new LogFile() { baseFileName = logFileNames[i + 1] };
                        logFiles[logFileNames[i]] = lf;
                        // for debugging purposes, delete the current file
                        if (isDebug)
                        {
                            // In debug mode the day's first file for the key (counter 1) is
                            // deleted, so each debug run starts that file empty.
                            MakeCurrentFileName(lf);
                            if (File.Exists(lf.curFileName))
                                File.Delete(lf.curFileName);
                        }
                    }
            // Registered even when no files are configured; FileSink then finds no key and returns
            // without writing.
            AddSink(LogSinkType.File);
        }
        /// <summary>
        /// These hooks forward queue stages to the listener helper. The cookies they store on the
        /// event travel with it across the queue, so timing can start on the producer thread and
        /// finish on the consumer thread.
        /// </summary>
        protected void OnLogEventCreated(QueuedLogEvent logEvent)
        {
            logEvent.CreationCookie = _eventListener.LogEventCreated();
        }
        protected void OnLogEventQueued(QueuedLogEvent logEvent)
        {
            logEvent.QueueCookie = _eventListener.LogEventQueued();
        }

        protected void OnLogEventDequeued(QueuedLogEvent logEvent)
        {
            _eventListener.LogEventDequeued(logEvent.QueueCookie);
        }
        protected void OnLogEventProcessed(QueuedLogEvent logEvent)
        {
            _eventListener.EventProcessingComplete(logEvent.CreationCookie);
        }
        protected void OnExceptionDuringLogging(QueuedLogEvent logEvent, string context, Exception ex)
        {
            _eventListener.ExceptionDuringLogging(context, ex);
        }
        protected LogEventCookie OnLogEventProcessing(QueuedLogEvent logEvent)
        {
            return _eventListener.EventProcessingStarting();
        }
        protected void OnLogEventProcessed(QueuedLogEvent logEvent, LogEventCookie processingCookie)
        {
            // we measure how long it took to process the log; after that, can notify everybody
            // that this event is done
            _eventListener.EventProcessingComplete(processingCookie);
            _eventListener.LogEventFinished(logEvent.CreationCookie);
        }
        /// <summary>
        /// Prefixes the code to the message: code 3012 and message "m" give "3012 m", and a null
        /// code gives " m".
        /// </summary>
        public static void WriteEventLog(object code, string message)
        {
            if (code == null) code = "";
            WriteEventLog(code.ToString() + " " + message, EventLogEntryType.Error);
        }
        /// <summary>
        /// Writes only outside debug mode, and only after some Logger has created eventLog.
        /// </summary>
        public static void WriteEventLog(string message, EventLogEntryType type = EventLogEntryType.Error)
        {
            if (eventLog != null && !isDebug)
                eventLog.WriteEvent(message, type);
        }
        /// <summary>
        /// param is read only for WebService, where it must be the address string; any other enum
        /// value throws NotSupportedException.
        /// </summary>
        public void AddSink(LogSinkType st, object param = null)
        {
            switch (st)
            {
                case LogSinkType.Console:
                    AddSink(new LogSink(ConsoleSink));
                    break;
                case LogSinkType.File:
                    AddFileSink();
                    break;
                case LogSinkType.WebService:
                    AddWebSink(param);
                    break;
                case LogSinkType.Database:
                    AddSink(new LogSink(DatabaseSink));
                    break;
                default:
                    throw new NotSupportedException();
            }
        }
        // NOTE: ports are not supported yet
        private void AddWebSink(object param)
        {
            AddSink(new LogSink(WebSink));
            string address = (string)param;
            // expected form: http://host/page
            int p1 = address.IndexOf(':') + 3;
            int p2 = address.IndexOf('/', p1);
            logServicePage = address.Substring(p2 + 1);
            IPAddress[] addresses = Dns.GetHostAddresses(address.Substring(p1, p2 - p1));
            logServiceAddr = addresses[0];
        }
        private void WebSink(QueuedLogEvent logEvent, LoggerEventListenerHelper eventListener)
        {
            // Posts the raw message, not the pretty-printed one, to port 80 of the address
            // resolved in AddWebSink.
            HttpClient client = new HttpClient(logServiceAddr, 80);
            client.Post(logServicePage, logEvent.message);
            return;
        }
        /// <summary>
        /// Computes each file's current name now, which also creates its directory and may archive
        /// old files, so that the first write has a valid path.
        /// </summary>
        private void AddFileSink()
        {
            foreach (KeyValuePair<string, LogFile> kvp in logFiles)
            {
                MakeCurrentFileName(kvp.Value);
                Directory.CreateDirectory(Path.GetDirectoryName(kvp.Value.curFileName));
            }
            AddSink(new LogSink(FileSink));
        }
        /// <summary>
        /// The first sink is stored as is; each later one is combined with the existing delegate,
        /// which keeps the sinks in the order they were added.
        /// </summary>
        public void AddSink(LogSink sink)
        {
            if (logSink == null)
                logSink = sink;
            else
                logSink = logSink + sink;
        }
        /// <summary>
        /// The level filter runs first, then DontLog. The creation and queue cookies are set before
        /// QueueWorkItem, so the consumer always finds them on the event.
        /// </summary>
        public void EndMessage(LogEntry message)
        {
            if (!WillLog(message.LogLevel))
                return;
            if (!message.DontLog)
            {
                QueuedLogEvent ev = message.EndMessage();
                OnLogEventCreated(ev);
                OnLogEventQueued(ev);
                QueueWorkItem(ev);
            }
        }
        /// <summary>
        /// Accepts levels whose value is at or below LogThreshold.
        /// </summary>
        public bool WillLog(MsrLogLevel level)
        {
            return level <= this.LogThreshold;
        }
        public void Log(string format, params object[] args)
        {
            Log(string.Format(format, args));
        }
        /// <summary>
        /// A plain message becomes a standalone entry of type "Info" at Debug level, so it is
        /// queued only when WillLog(Debug) holds.
        /// </summary>
        public void Log(string message)
        {
            LogMessage((LogEntry)null, "Info", message);
        }
        public void LogMessage(LogEntry message, string type, string contents)
        {
            LogMessage(message, type, new string[] { }, contents);
        }
        /// <summary>
        /// With no entry given, builds a new one whose type attribute is type, adds the name/value
        /// attributes, writes contents without wrapping, and queues it at once. With an existing
        /// entry, contents become a child element named type inside it, and attributes and level
        /// are not used. In both cases a type of "Critical" is also sent to the event log.
        /// </summary>
        public void LogMessage(LogEntry message, string type, string[] attributes, string contents, MsrLogLevel level = MsrLogLevel.Debug)
        {
            if (type == "Critical")
                WriteEventLog(contents, EventLogEntryType.Error);
            if (message == null)
            {
                message = new LogEntry(type) { LogLevel = level };
                message.AddAttributes(attributes);
                message.LogMessage(contents);
                EndMessage(message);
            }
            else
                message.LogMessage(type, contents);
        }
        public void LogMessage(string type, string[] attributes, string message)
        {
            LogMessage((LogEntry)null, type, attributes, message);
        }
        public void LogMessage(LogEntry message, Exception ex)
        {
            // On the new-entry path, the "type" pair overwrites the constructor's "Exception", so
            // the root carries the exception's class name, for example type="TimeoutException".
            LogMessage(message, "Exception", new string[] { "type", ex.GetType().Name}, LogUtil.SerializeException(ex));
        }
        public void LogMessage(MsrLogLevel level, string contents)
        {
            if (WillLog(level))
                LogMessage((LogEntry)null, level == MsrLogLevel.Debug ? "Info": level.ToString(), new string[] { }, contents, level);
        }
        public void LogMessage(MsrLogLevel level, string format, params object[] parms)
        {
            if (WillLog(level))
                LogMessage(level, string.Format(format, parms));
        }
        /// <summary>
        /// For each dequeued event, tries to parse the message into an XmlDocumentEx to get a
        /// pretty-printed form. If parsing throws, doc is null and the raw message is used instead.
        /// Any exception that escapes the delegate chain stops the sinks that follow it and sends
        /// the message to Backup.
        /// </summary>
        protected override void ProcessWorkItem(QueuedLogEvent ev)
        {
            OnLogEventDequeued(ev);
            OnLogEventProcessing(ev);
            string formattedMessage = ev.message;   // unless we do better
            XmlDocumentEx doc;
            try
            {
                doc = new XmlDocumentEx(ev.message, true);  // do a pretty-printed version, not the contained one
                formattedMessage = doc.ToString();
            }
            catch
            {
                doc = null;
            }
            try
            {
                ev.doc = doc;
                ev.formattedMessage = formattedMessage;
                if (this.logSink != null)
                    logSink(ev, _eventListener);
            }
            catch (Exception ex)
            {
                OnExceptionDuringLogging(ev, "logSink invocation", ex);
                Backup(ev, formattedMessage, 3012, ex); // the message did not get out of logger
            }
        }
        /// <summary>
        /// Does nothing unless a "backup" file was registered. Otherwise it appends the message and
        /// the exception text to the file, then writes the exception to the event log with
        /// errorCode. If writing the backup fails, the failure is only reported to the listener. It
        /// writes to the last computed curFileName, without any rollover check.
        /// </summary>
        public void Backup(QueuedLogEvent logEvent, string formattedMessage, int errorCode, Exception ex)
        {
            LogFile lf;
            if (!logFiles.TryGetValue("backup", out lf))
                return;
            try
            {
                File.AppendAllText(lf.curFileName, formattedMessage + "\r\n");

                // also log the exception
                string exMessage = "<Exception>" + XmlDocumentEx.GetInnerXml(ex.ToString()) + "\r\n</Exception>\r\n";
                File.AppendAllText(lf.curFileName, exMessage);
                // Even though we can't log, we still want windows application/alert notices.
                WriteEventLog(errorCode, ex.ToString());
            }
            catch (Exception exfe) // backup to backup failed.
            {
                OnExceptionDuringLogging(logEvent, "Backup()", exfe);
            }
        }
        private void ConsoleSink(QueuedLogEvent logEvent, LoggerEventListenerHelper eventListener)
        {
            Console.WriteLine(logEvent.formattedMessage);
        }
        /// <summary>
        /// Events with an empty type, or with no matching log file, are dropped. The file name is
        /// recomputed before every write so day changes and the size limit take effect. A write
        /// failure goes to Backup and is not rethrown, so later sinks still run, and
        /// EventWrittenToFile is reported after any attempted write.
        /// </summary>
        private void FileSink(QueuedLogEvent logEvent, LoggerEventListenerHelper eventListener)
        {
            var cookie = eventListener.EventWriteStarting();
            string type = logEvent.type;
            string formattedMessage = logEvent.formattedMessage;
            LogFile lf;
            if (string.IsNullOrEmpty(type))
                return;
            if (!logFiles.TryGetValue(type, out lf))
                return;
            MakeCurrentFileName(lf);
            try
            {
                File.AppendAllText(lf.curFileName, formattedMessage + "\r\n");
            }
            catch (Exception ex) // can't write to file
            {
                OnExceptionDuringLogging(logEvent, "FileSink write", ex);
                Backup(logEvent, formattedMessage, 3012, ex); // the message did not get out of logger
            }
            eventListener.EventWrittenToFile(cookie);
        }
        /// <summary>
        /// Names follow baseFileName_yyyy-MM-dd_counter.xml, for example a_D_1.xml for base "a" on
        /// day D.
        /// </summary>
        private void MakeCurrentFileName(LogFile lf)
        {
            string oldFileName = lf.curFileName;
            string date = "";
            DateTime now = DateTime.Now;
            date = now.ToString("yyyy-MM-dd");
            lf.curFileName = string.Format(lf.baseFileName + "_{0}_{1}.xml", date, lf.counter);
            // If the name matches the previous one, the file moves to the next counter only when
            // the existing file is larger than maxFileLength, so a_D_1.xml over the limit becomes
            // a_D_2.xml.
            if (oldFileName == lf.curFileName)
            {
                FileInfo fi = new FileInfo(lf.curFileName);
                // file might not exist for a variety of reasons.
                if (fi.Exists && fi.Length > maxFileLength)
                    lf.curFileName = string.Format(lf.baseFileName + "_{0}_{1}.xml", date, ++lf.counter);
            }
            else // date or file name changed
            {
                // On the first call or on a new day, the counter resets to 1 and the directory is
                // created.
                lf.curFileName = string.Format(lf.baseFileName + "_{0}_{1}.xml", date, lf.counter = 1);
                // create the directory
                Directory.CreateDirectory(Path.GetDirectoryName(lf.curFileName));
            }
            // Any change of name, whether from a new day or a size rollover, triggers a sweep of
            // the folder.
            if (oldFileName != lf.curFileName)
                // packing of old files
                ArchiveOldFiles(lf.curFileName);
        }
        /// <summary>
        /// This function iterates through all the log files associated with this
        /// log file. If they are older than X, they are packed. If older than Y, deleted.
        /// </summary>
        private void ArchiveOldFiles(string currentFileName)
        {
            // Age comes from the date embedded in each file name, not from file-system times, and
            // a failure on any single file is ignored. The delete pass matches all files, so any
            // file whose name yields an old enough date is removed, zipped or not.
            DirectoryInfo folder = new DirectoryInfo(Path.GetDirectoryName(currentFileName));
            DateTime now = DateTime.Now;
            if (archivalLimit != new TimeSpan(0))
                foreach (FileInfo file in folder.GetFiles("*.xml"))
                    try
                    {
                        if (now - GetFileDate(file.FullName) > archivalLimit)
                            Compress.CompressToZip(file);
                    }
                    catch { }
            if (deletionLimit != new TimeSpan(0))
                foreach (FileInfo file in folder.GetFiles("*.*"))
                    try
                    {
                        if (now - GetFileDate(file.FullName) > deletionLimit)
                            File.Delete(file.FullName);
                    }
                    catch { }
        }
        private DateTime GetFileDate(string fullName)
        {
            string fileName = Path.GetFileNameWithoutExtension(fullName);
            // Takes the ten characters that start at the first "20" in the name; for names built
            // by MakeCurrentFileName these are the yyyy-MM-dd part.
            return DateTimeEx.StringToDate(fileName.Substring(fileName.IndexOf("20"), 10));
        }
        /// <summary>
        /// Reads type and timeStamp from the root attributes. Non-Info entries must contain
        /// PosRequest and PosResponse sections holding RequestType, RequestId, Message, ErrorCode,
        /// TransactionId and MerchantReferenceCode. If any of these is missing, an exception is
        /// thrown, nothing is stored, and the error text goes to the event log with code 3006. Info
        /// entries store only the body XML.
        /// </summary>
        private void DatabaseSink(QueuedLogEvent logEvent, LoggerEventListenerHelper eventListener)
        {
            XmlDocumentEx logDoc = logEvent.doc;
            try
            {
                XmlAttributeCollection atts = logDoc.DocumentElement.Attributes;
                string type = atts.GetNamedItem("type").InnerText;
                DateTime timeStamp = DateTimeEx.StringToDate(atts.GetNamedItem("timeStamp").InnerText);
                if (!type.Equals("Info"))
                {
                    // containing tags
                    string reservationID = null;
                    DateTime originDate = DateTimeEx.XmlNodeToDate(atts.GetNamedItem("OriginDate"));
                    DateTime finishDate = DateTimeEx.XmlNodeToDate(atts.GetNamedItem("finishTime"));
                    long? resvNameID = ConvertEx.XmlNodeToInt64(atts.GetNamedItem("ResvNameID"));
                    string message = null;
                    string FCCErrorCode = null;
                    long? freewayID = null;
                    string reference = null;
                    string freewayMessageType = null;
                    using (XmlTextReader xtr = new XmlTextReader(new StringReader(logDoc.InnerXml("PosRequest"))))
                    {
                        // Namespace processing is turned off so that prefixed names still load,
                        // and tags are then matched by their literal names.
                        xtr.Namespaces = false;
                        XmlDocument domQuery = new XmlDocument();
                        domQuery.Load(xtr);
                        freewayMessageType = domQuery.GetElementsByTagName("RequestType").Item(0).InnerText;
                    }
                    using (XmlTextReader xtr = new XmlTextReader(new StringReader(logDoc.InnerXml("PosResponse"))))
                    {
                        xtr.Namespaces = false;
                        XmlDocument domQuery = new XmlDocument();
                        domQuery.Load(xtr);
                        reservationID = domQuery.GetElementsByTagName("RequestId").Item(0).InnerText;
                        message = domQuery.GetElementsByTagName("Message").Item(0).InnerText;
                        FCCErrorCode = domQuery.GetElementsByTagName("ErrorCode").Item(0).InnerText;
                        freewayID = Convert.ToInt64(domQuery.GetElementsByTagName("TransactionId").Item(0).InnerText);
                        reference = domQuery.GetElementsByTagName("MerchantReferenceCode").Item(0).InnerText;
                    }
                    // ProcessorTime is multiplied by 1000 and truncated, so 1.2345 becomes 1234.
                    if (LogDatabase != null)
                        LogDatabase.Add(timeStamp, type, freewayID, reference,
                            (long)(ConvertEx.XmlNodeToDouble64(atts.GetNamedItem("ProcessorTime")) * 1000),
                            reservationID, finishDate, 
                            logDoc.InnerXml("PosRequest"),
                            logDoc.InnerXml("PosResponse"),
                            GetProcessorEntry(logDoc, "ClientRequest", "FreewayRequest"),
                            GetProcessorEntry(logDoc, "ClientResponse", "FreewayResponse"),
                            message, FCCErrorCode, freewayMessageType);
                }
                else
                {
                    if (LogDatabase != null)
                        LogDatabase.Add(timeStamp, type,
                            null, null, 0, null, DateTime.MaxValue,
                            logDoc.DocumentElement.InnerXml,
                            null, null,  null, null, null, null);
                }
            }
            catch (Exception ex)
            {
                WriteEventLog(3006, ex.Message);
            }
        }
        /// <summary>
        /// Returns section nameA, falling back to nameB only when nameA's InnerXml is the empty
        /// string.
        /// </summary>
        internal static string GetProcessorEntry(XmlDocumentEx doc, string nameA, string nameB)
        {
            string result = doc.InnerXml(nameA);
            if (result != "")
                return result;
            return doc.InnerXml(nameB);
        }
        public void LogMessage(Exception e)
        {
            LogMessage((LogEntry)null, e);
        }
        public void LogMessage(string message)
        {
            Log(message);
        }
        public void LogMessage(string format, params object[] args)
        {
            Log(format, args);
        }
        /// <summary>
        /// Levels from the other logger interface are translated to MsrLogLevel and then follow the
        /// same level-filtered path.
        /// </summary>
        public void LogMessage(PellaRen.Components.OfflineTracker.LogLevel level, string message)
        {
            LogMessage(SfcLogger.TranslateLogLevel(level), message);
        }
        public void LogMessage(PellaRen.Components.OfflineTracker.LogLevel level, string format, params object[] args)
        {
            LogMessage(SfcLogger.TranslateLogLevel(level), format, args);
        }
    }
}
