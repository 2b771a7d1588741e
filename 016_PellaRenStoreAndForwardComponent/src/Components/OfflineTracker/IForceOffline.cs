namespace PellaRen.Components.OfflineTracker
{
    /// <summary>
    /// Answers whether a transaction must be handled offline instead of going to the host.
    /// forceOnline asks for the host regardless; isReplayEvent marks a store-and-forward replay.
    /// </summary>
    public interface IForceOffline
    {
        bool IsForceOffline(bool forceOnline, bool isReplayEvent);
    }
}
