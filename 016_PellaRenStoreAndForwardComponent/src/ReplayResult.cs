using PellaRen.StoreAndForwardComponent.Enums;

namespace PellaRen.StoreAndForwardComponent
{
    /// <summary>
    /// Result from replay attempt
    /// </summary>
    /// <typeparam name="R">The type of the response data</typeparam>
    public struct ReplayResult<R>
    {
        /// <summary>
        /// The defaults leave RequestId and ResponseData empty for results that carry no response.
        /// </summary>
        private ReplayResult(OnlineResult result, string requestId = null, R response = default)
        {
            OnlineResult = result;
            RequestId = requestId;
            ResponseData = response;
        }

        public static ReplayResult<R> NoResponse()
        {
            return new ReplayResult<R>(OnlineResult.NoResponse);
        }

        public static ReplayResult<R> Skip()
        {
            return new ReplayResult<R>(OnlineResult.Skip);
        }

        /// <summary>
        /// Replayed as Archived, which the daemon stores with status Archive and no further retry.
        /// </summary>
        public static ReplayResult<R> Archive()
        {
            return new ReplayResult<R>(OnlineResult.Archived);
        }

        /// <summary>
        /// Only this factory carries the response and the real request id, which the daemon writes
        /// back when it unlocks the record.
        /// </summary>
        public static ReplayResult<R> Response(OnlineResult result, string requestId, R response)
        {
            return new ReplayResult<R>(result, requestId, response);
        }

        /// <summary>
        /// The OnlineResult of the calling transaction.
        /// </summary>
        public OnlineResult OnlineResult { get; set; }

        /// <summary>
        /// The real requestId from the original transaction response.  May differ from the placeholder requestId.
        /// </summary>
        public string RequestId { get; }

        /// <summary>
        /// The data returned by the replayed transaction.  Calling component is responsible for forwarding this data to the original transaction.
        /// </summary>
        public R ResponseData { get; }
    }
}
