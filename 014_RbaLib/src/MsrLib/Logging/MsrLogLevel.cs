using System;

namespace MsrLib.Logging
{
    /// <summary>
    /// Severity of a log message. Lower values are more severe, so a logger with threshold T logs
    /// every level &lt;= T.
    /// </summary>
    [Serializable]
    public enum MsrLogLevel : int
    {
        Critical = 1,
        Error = 2,
        Warning = 3,
        Information = 4,
        Verbose = 5,
        Debug1 = 6,
        Debug2 = 7,
        Debug3 = 8,
        Debug4 = 9,

        // Other names the callers use for the same levels.
        Fatal = Critical,
        Warn = Warning,
        WARN = Warning,
        Info = Information,
        INFO = Information,
        Notice = Information,
        Config = Information,
        Diagnostic = Verbose,
        DiagnosticOnly = Debug1,
        Debug = Debug1,
        Trace = Debug4,
    }
}
