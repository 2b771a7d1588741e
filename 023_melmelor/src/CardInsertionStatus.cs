namespace melmelor
{
    /// <summary>
    /// Unknown covers any state other than fully inserted or fully removed.
    /// </summary>
    public enum CardInsertionStatus
    {
        CardFullyInserted,
        CardFullyRemoved,
        Unknown
    }
}
