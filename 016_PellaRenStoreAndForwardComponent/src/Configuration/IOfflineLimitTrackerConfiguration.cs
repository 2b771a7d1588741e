namespace PellaRen.StoreAndForwardComponent.Configuration
{
    public interface IOfflineLimitTrackerConfiguration
    {
        /// <summary>
        /// When set, neither offline limit applies.
        /// </summary>
        bool IAcknowledgeThisServerIsOffline { get; }

        int OfflineMaxDays { get; }

        /// <summary>
        /// Zero or less turns the amount limit off.
        /// </summary>
        decimal OfflineMaxAmount { get; }
    }
}
