/*
 * Wraps an IMsrLogger so it can also be passed where ILoggerInterface is expected, forwarding
 * LogMessage and WillLog unchanged; EndMessage ignores the entry it receives.
 */
using MsrLib.Logging;

namespace WelsaLor.Utilities
{
    //Sub-type the logger interface to make the type casting easy.
    public class MsrLoggerToFigaroLogger : ILoggerInterface, IMsrLogger
    {
        private IMsrLogger _logger;

        public MsrLoggerToFigaroLogger(IMsrLogger logger)
        {
            _logger = logger;
        }

        public void EndMessage(LogEntry message)
        {
        }

        public void LogMessage(MsrLogLevel level, string message)
        {
            _logger.LogMessage(level, message);
        }

        public void LogMessage(MsrLogLevel level, string format, params object[] args)
        {
            _logger.LogMessage(level, format, args);
        }

        public bool WillLog(MsrLogLevel level)
        {
            return _logger.WillLog(level);
        }
    }
}
