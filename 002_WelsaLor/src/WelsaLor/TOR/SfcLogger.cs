/*
 * Adapts the offline tracker's logger interface onto an IMsrLogger supplied at construction. Calls
 * without a level are written at Info. An exception is written at Error with only its Message.
 * Calls that carry a tracker level go through TranslateLogLevel first. Format strings and
 * arguments are passed on unformatted for the inner logger to handle.
 */
using PellaRen.Components.OfflineTracker;
using MsrLib.Logging;

namespace WelsaLor.TOR
{
    internal class SfcLogger : ISfcLogger
    {
        private IMsrLogger _msrLogger;

        /// <summary>
        /// Dbg maps to Debug, Inf to Trace, Nfo to Info and Wrn to Warning. Err and any value not
        /// listed fall to Error, so an unexpected level is still written rather than dropped.
        /// </summary>
        public static MsrLogLevel TranslateLogLevel(PellaRen.Components.OfflineTracker.LogLevel level)
        {
            switch (level)
            {
                case PellaRen.Components.OfflineTracker.LogLevel.Dbg:
                    return MsrLogLevel.Debug;
                case PellaRen.Components.OfflineTracker.LogLevel.Inf:
                    return MsrLogLevel.Trace;
                case PellaRen.Components.OfflineTracker.LogLevel.Nfo:
                    return MsrLogLevel.Info;
                case PellaRen.Components.OfflineTracker.LogLevel.Wrn:
                    return MsrLogLevel.Warning;
                case PellaRen.Components.OfflineTracker.LogLevel.Err:
                default:
                    return MsrLogLevel.Error;
            }
        }

        public SfcLogger(IMsrLogger msrLogger)
        {
            _msrLogger = msrLogger;
        }

        public void Log(string message)
        {
            _msrLogger.LogMessage(MsrLogLevel.Info, message);
        }

        public void Log(string format, params object[] args)
        {
            _msrLogger.LogMessage(MsrLogLevel.Info, format, args);
        }

        /// <summary>
        /// The stack trace and inner exceptions are not written, and a null exception throws when
        /// its Message is read.
        /// </summary>
        public void LogMessage(System.Exception e)
        {
            // SF components are designed to catch exceptions and log the message from the exception.
            _msrLogger.LogMessage(MsrLogLevel.Error, e.Message);
        }

        public void LogMessage(string message)
        {
            _msrLogger.LogMessage(MsrLogLevel.Info, message);
        }

        public void LogMessage(string format, params object[] args)
        {
            _msrLogger.LogMessage(MsrLogLevel.Info, format, args);
        }

        public void LogMessage(PellaRen.Components.OfflineTracker.LogLevel level, string message)
        {
            _msrLogger.LogMessage(TranslateLogLevel(level), message);
        }

        public void LogMessage(PellaRen.Components.OfflineTracker.LogLevel level, string format, params object[] args)
        {
            _msrLogger.LogMessage(TranslateLogLevel(level), format, args);
        }
    }
}
