using MsrLib.Logging;

namespace MsrLib
{
    /// <summary>
    /// Default values the kernel's callers name through this class: the log level of error
    /// messages.
    /// </summary>
    public static class MsrLibDefaults
    {
        public const MsrLogLevel MSR_LOG_ERROR = MsrLogLevel.Error;
    }
}
