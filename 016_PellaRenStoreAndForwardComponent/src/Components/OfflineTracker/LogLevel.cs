namespace PellaRen.Components.OfflineTracker
{
    /// <summary>
    /// Severity of a store-and-forward log message, under the short and the long names both in use.
    /// Inf is finer than Nfo.
    /// </summary>
    public enum LogLevel
    {
        Dbg = 0,
        Inf = 1,
        Nfo = 2,
        Wrn = 3,
        Err = 4,

        Debug = Dbg,
        Info = Nfo,
        Warning = Wrn,
        Error = Err,
    }
}
