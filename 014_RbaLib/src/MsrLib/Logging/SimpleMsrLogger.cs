/*
 * A synchronous logger: it checks the level, formats with an optional provider, and calls the
 * ISimpleMsrLogger sink directly on the caller's thread. Exceptions from the sink are not caught
 * here.
 */
using System;

namespace MsrLib.Logging
{
    public sealed class SimpleMsrLogger : IMsrLogger
    {
        private readonly ISimpleMsrLogger _simpleLogger;
        private IFormatProvider _formatProvider;
        private MsrLogLevel _logLevel;

        public MsrLogLevel LogLevel { get { return _logLevel; } set { _logLevel = value; } }
        public IFormatProvider FormatProvider { get { return _formatProvider; } set { _formatProvider = value; } }

        public SimpleMsrLogger(ISimpleMsrLogger simpleLogger, MsrLogLevel initialLogLevel)
            : this(simpleLogger, initialLogLevel, null)
        {
        }

        public SimpleMsrLogger(ISimpleMsrLogger simpleLogger, MsrLogLevel initialLogLevel, IFormatProvider formatProvider)
        {
            if (simpleLogger == null)
                throw new ArgumentNullException("simpleLogger");
            _logLevel = initialLogLevel;
            _simpleLogger = simpleLogger;
            _formatProvider = formatProvider;
        }

        /// <summary>
        /// A message passes when its level compares less than or equal to LogLevel. LogLevel can be
        /// changed at any time through the property.
        /// </summary>
        public bool WillLog(MsrLogLevel level) { return level <= _logLevel; }

        public void LogMessage(MsrLogLevel level, string message)
        {
            if (WillLog(level))
                _simpleLogger.LogMessage(level, message);
        }

        public void LogMessage(MsrLogLevel level, string format, params object[] args)
        {
            // A null FormatProvider makes String.Format use the current culture. The formatted
            // text is passed through the string overload.
            if (WillLog(level))
                LogMessage(level, String.Format(FormatProvider, format, args));
        }
    }
}
