namespace PellaRen.StoreAndForwardComponent
{
    /// <summary>
    /// Offline decision of the store-and-forward rules.
    /// </summary>
    public enum SafResponse
    {
        Declined,

        /// <summary>Approved and stored for forwarding.</summary>
        Approved,

        /// <summary>Approved within the floor limit the request applies.</summary>
        ApprovedWithoutCheck,

        /// <summary>Approved but held offline only, never forwarded.</summary>
        Held,
    }
}
