namespace PellaRen.Components.OfflineTracker
{
    public interface IReadOnlyAtomicCounter
    {
        /// <summary>
        /// True when the count is above the limit, unless the caller is exempt (a forced-online
        /// request or a replay).
        /// </summary>
        bool LimitExceeded(bool exempt);
    }
}
