using System;

namespace PellaRen.StoreAndForwardComponent
{
    /// <summary>
    /// What the offline limit tracker reads from the store-and-forward database.
    /// </summary>
    public interface ISafComponentDatabase
    {
        DateTime? GetLastNonOfflineDate();

        decimal GetTotalApprovedAmount();
    }
}
