namespace PellaRen.StoreAndForwardComponent.Configuration
{
    /// <summary>
    /// A fixed copy of offline limit settings.
    /// </summary>
    public class OfflineLimitTrackerConfiguration : IOfflineLimitTrackerConfiguration
    {
        public bool IAcknowledgeThisServerIsOffline { get; set; }

        public int OfflineMaxDays { get; set; }

        public decimal OfflineMaxAmount { get; set; }
    }
}
