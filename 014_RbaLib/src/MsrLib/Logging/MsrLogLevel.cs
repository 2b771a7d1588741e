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
    }
}
