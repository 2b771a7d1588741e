namespace Hermes
{
    /// <summary>
    /// Returned by PrepareCbrReversal for the record matching the supplied data.
    /// </summary>
    public interface ISafCbrReversalTracker
    {
        /// <summary>
        /// Gets the request id for the request matching the data passed to PrepareCbrReversal
        /// </summary>
        string RequestId { get; }

        /// <summary>
        /// Invoke when the reversal has succeeded in the service without any errors.
        /// </summary>
        void OnReversalComplete();
    }
}
