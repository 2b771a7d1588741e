using System.Text;

using MsrLib.Logging;
using Atlas.PalEngine;

namespace Atlas.MsrLibPal
{
    /// <summary>
    /// Adapts a MsrLib message logger to a PAL agent logger.
    /// </summary>
    class MsrLibPalLogger : IPalLogger
    {
        private readonly IMsrLogger _logger;

        /// <summary>
        /// Creates a new adapter that logs to the MsrLib logger logger specified.
        /// </summary>
        /// <param name="logger">MsrLib logger to be adapted.</param>
        public MsrLibPalLogger(IMsrLogger logger)
        {
            _logger = logger;
        }

        public void LogMessage(string component, string message)
        {
            // Every message is logged at Info level with a "[component] " prefix.
            _logger.LogMessage(MsrLogLevel.Info, "[" + component + "] " + message);
        }

        public void LogMessage(string component, string format, params object[] args)
        {
            var sb = new StringBuilder();
            sb.Append('[').Append(component).Append("] ")
              .AppendFormat(format, args);
            _logger.LogMessage(MsrLogLevel.Info, sb.ToString());
        }
    }
}
