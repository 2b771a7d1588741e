namespace PellaRen.StoreAndForwardComponent.Enums
{
    /// <summary>
    /// Outcome of one online attempt of a stored request. Approved, Declined and Failed are the
    /// caller-side names of Complete, Reject and Failure.
    /// </summary>
    public enum OnlineResult
    {
        NoResponse,
        Skip,
        Archived,
        Reject,
        Failure,
        Complete,
        Error,

        Approved = Complete,
        Declined = Reject,
        Failed = Failure,
    }
}
