/*
 * Writes Microsoft.Extensions.Logging messages to rolling log files through Serilog. The
 * constructor builds one Serilog logger with a file sink wrapped in an asynchronous queue and also
 * installs it as the process-wide Serilog.Log.Logger. Each Log call formats the message,
 * optionally re-renders it as indented XML, and hands it to that logger with a translated level.
 * Dispose releases the Serilog logger, after which the instance holds no logger.
 */
using Serilog;
using System;
using System.IO;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.File;

namespace PellaRen.Common.Logging.File
{
    /// <summary>
    /// Class to log to Log files.
    /// This is meant to be used with any ILogger logging such as logging to Kusto on the Cloud
    /// and the local VIM Logging file on the POS.
    /// </summary>
    public class LogFileAsync : Microsoft.Extensions.Logging.ILogger, IDisposable
    {
        /// <summary>
        /// Set in the constructor and cleared to null by Dispose, so Log must not be called after
        /// disposal.
        /// </summary>
        private Logger _seriLogger;
        private readonly LogSettings _logSettings;
        private bool disposedValue;

        public LogFileAsync(
                    LogSettings logSettings
            )
        {
            _logSettings = logSettings;
            _seriLogger = new LoggerConfiguration()
                                    .MinimumLevel.Is(TranslateLevel(logSettings.LogThreshold))
                                    .WriteTo.Async(a =>
                                    {
                                        // The rolling interval inserts the period before the
                                        // extension, so directory "logs", prefix "app" and
                                        // extension "txt" produce files named app_ followed by the
                                        // day stamp and ".txt".
                                        string fileName = Path.Combine(logSettings.LogDirectoryPath, logSettings.LogFilePrefix) + "_." + logSettings.LogFileExtension;
                                        // Positional arguments: the size limit, shared file
                                        // access, daily rolling, a new file when the size limit is
                                        // hit, and at most 31 retained files; the template writes
                                        // only the message, so any timestamp or level must already
                                        // be inside it.
                                        a.File(
                                            fileName,
                                            TranslateLevel(logSettings.LogThreshold),
                                            "{Message:lj}{NewLine}{Exception}",
                                            null,
                                            logSettings.LogMaxFileLength,
                                            null,
                                            false,
                                            true,
                                            null,
                                            Serilog.RollingInterval.Day,
                                            true,
                                            31,
                                            null,
                                            null,
                                            null);
                                    }, 10000, false)
                                    .CreateLogger();
            // Replaces the global Serilog logger, so the most recently constructed instance is the
            // one static Serilog calls use.
            Serilog.Log.Logger = this._seriLogger;
        }

        public void Log<TState>(
                                    Microsoft.Extensions.Logging.LogLevel logLevel, 
                                    Microsoft.Extensions.Logging.EventId eventId, 
                                    TState state, 
                                    Exception exception, 
                                    Func<TState, Exception, string> formatter)
        {
            // Captured once so the XML entry and the fallback text carry the same UTC time.
            var now = DateTime.UtcNow;
            var logMessage = formatter(state, exception);
            if (_logSettings.FormatAsXml)
            {
                try
                {
                    var log = new XmlEntry.XmlLogEntry(Enum.GetName(typeof(Microsoft.Extensions.Logging.LogLevel), logLevel), now, "LogEntry");
                    log.LogMessage(logMessage);
                    // Parsing and calling ToString re-renders the entry as indented XML; if the
                    // entry is not well-formed XML, the catch below takes over.
                    logMessage = XDocument.Parse(log.EndMessage()).ToString();
                }
                catch
                {
                    // Falls back to plain text such as "[time] (Warning) disk low" rather than
                    // losing the message.
                    logMessage = String.Format("[{0}] ({1}) {2}", now.ToString("yyyy-MM-dd HH:mm:ss.fff"), logLevel, logMessage);
                }
            }
            // There is no IsEnabled check here; filtering relies on the Serilog minimum level set
            // in the constructor.
            _seriLogger.Write(TranslateLevel(logLevel), logMessage);
        }

        internal static Serilog.Events.LogEventLevel TranslateLevel(Microsoft.Extensions.Logging.LogLevel logLevel)
        {
            switch (logLevel)
            {
                case Microsoft.Extensions.Logging.LogLevel.Critical:
                    return Serilog.Events.LogEventLevel.Fatal;
                case Microsoft.Extensions.Logging.LogLevel.Debug:
                    return Serilog.Events.LogEventLevel.Debug;
                case Microsoft.Extensions.Logging.LogLevel.Error:
                    return Serilog.Events.LogEventLevel.Error;
                case Microsoft.Extensions.Logging.LogLevel.Information:
                    return Serilog.Events.LogEventLevel.Information;
                case Microsoft.Extensions.Logging.LogLevel.Trace:
                    return Serilog.Events.LogEventLevel.Verbose;
                case Microsoft.Extensions.Logging.LogLevel.Warning:
                    return Serilog.Events.LogEventLevel.Warning;
                // None maps to Information, so a threshold of None still lets Information and
                // above reach the file.
                case Microsoft.Extensions.Logging.LogLevel.None:
                    return Serilog.Events.LogEventLevel.Information;
                default:
                    return Serilog.Events.LogEventLevel.Error;
            }
        }

        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel)
        {
            // Compares enum ordinals (Trace 0 to Critical 5); with a Warning threshold, Error
            // passes and Information does not.
            return (int)logLevel >= (int)_logSettings.LogThreshold;
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            // Scopes are not supported; a null return is still usable in a using statement.
            return default;
        }

        //IDispsoable Interface

        //https://learn.microsoft.com/en-us/dotnet/standard/garbage-collection/implementing-dispose
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Disposing the Serilog logger also disposes the async and file sinks it owns.
                    this._seriLogger?.Dispose();
                }

                this._seriLogger = null;
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
