namespace MsrLib
{
    /// <summary>
    /// State of an abort: below None while pending, above None once received (see AbortHelper).
    /// </summary>
    internal enum AbortStatus : int
    {
        AbortPending = -1,
        None = 0,
        AbortReceived = 1,
    }
}
