/*
 * Base for host plugins, holding the kernel and an optional logger. Each logging helper reads the
 * logger into a local, returns when it is null or will not log the level, and only then calls it,
 * so disabled levels never reach the logger.
 */
namespace MsrLib
{
    using MsrLib.Logging;

    /// <summary>
    /// Provides safe access to the logging facility.
    /// </summary>
    public abstract class HostSupportPlugin
    {
        readonly IMsrLogger _logger;
        protected readonly MsrLibKernelImpl _kernel;
        internal HostSupportPlugin(MsrLibKernelImpl kernel, IMsrLogger logger)
        {
            this._kernel = kernel;
            this._logger = logger;
        }

        protected bool WillLog(MsrLogLevel level)
        {
            IMsrLogger logger = _logger;
            if (logger == null || !logger.WillLog(level))
                return false;
            return true;
        }

		protected internal void LogMessage(MsrLogLevel level, string message)
        {
            IMsrLogger logger = _logger;
            if (logger == null || !logger.WillLog(level))
                return;
            logger.LogMessage(level, message);
        }

		protected internal void LogMessage(MsrLogLevel level, string format, params object[] args)
        {
            IMsrLogger logger = _logger;
            if (logger == null || !logger.WillLog(level))
                return;
            logger.LogMessage(level, format, args);
        }
    }
}
