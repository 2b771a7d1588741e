namespace PellaRen.StoreAndForwardComponent.Enums
{
    /// <summary>
    /// Whether an offline-approved request is kept for replay to the host.
    /// </summary>
    public enum SafMode
    {
        /// <summary>Approved offline and never forwarded.</summary>
        OfflineOnly,

        /// <summary>Stored and forwarded to the host when it is back.</summary>
        Forwardable,
    }
}
