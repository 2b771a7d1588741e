namespace PellaRen.StoreAndForwardComponent.Configuration
{
    /// <summary>
    /// Card types, entry modes and request types that are always declined offline. Matching
    /// ignores case.
    /// </summary>
    public interface IApprovalRules
    {
        string[] OfflineDeclineCardTypes { get; }
        string[] OfflineDeclineEntryModes { get; }
        string[] OfflineDeclineRequestTypes { get; }
    }
}
