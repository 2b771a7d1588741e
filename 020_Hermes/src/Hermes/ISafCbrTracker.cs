namespace Hermes
{
    /// <summary>
    /// Handles setting the correct request id on finalizing a request,
    /// since the CBR id needs to be set based on the original request
    /// id, unless the online transaction succeeds.
    /// </summary>
    public interface ISafCbrTracker
    {
        /// <summary>
        /// Call when you have received a response from the online host.  
        /// The request id of the record will be updated depending on
        /// whether the transaction was a success or not.
        /// </summary>
        bool OnRequestComplete(string newRequestId, bool success);
    }

    /// <summary>
    /// Calls back into the database with the row id saved when the tracker was created.
    /// </summary>
    internal interface ISafCbrTrackerCallbacks
    {
        bool FinalizeRequestForCbr(object rowid, string newRequestId, bool success);
        void FinalizeCbrReversal(object rowid);
    }
    
}
