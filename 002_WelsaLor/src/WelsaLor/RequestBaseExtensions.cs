using WelsaLor.TransFlow;

namespace WelsaLor
{
    /// <summary>
    /// Builds the typed response to a request from the empty object its CreateErrorResponseObject
    /// gives; the response keeps the request's lane.
    /// </summary>
    public static class RequestBaseExtensions
    {
        /// <summary>
        /// A response with decision "A".
        /// </summary>
        public static TResponse CreateAcceptResponse<TResponse>(this IRequestBase<TResponse> request)
            where TResponse : ResponseBase
        {
            var response = request.CreateErrorResponseObject();
            response.LaneId = request.LaneId;
            response.Decision = "A";
            response.ErrorCode = "0";
            return response;
        }

        public static TResponse CreateErrorResponse<TResponse>(this IRequestBase<TResponse> request, string decision, string errorCode, string message = null)
            where TResponse : ResponseBase
        {
            var response = request.CreateErrorResponseObject();
            response.LaneId = request.LaneId;
            response.Decision = decision;
            response.ErrorCode = errorCode;
            response.Message = message;
            return response;
        }

        /// <summary>
        /// Answers with the outcome of another response; its transaction cookie is carried over
        /// only when copyTranCookie is set.
        /// </summary>
        public static TResponse CreateErrorResponse<TResponse>(this IRequestBase<TResponse> request, ResponseBase source, bool copyTranCookie = true)
            where TResponse : ResponseBase
        {
            var response = request.CreateErrorResponse(source.Decision, source.ErrorCode, source.Message);
            var from = source as TransactionSessionResponseBase;
            var to = response as TransactionSessionResponseBase;
            if (copyTranCookie && from != null && to != null)
                to.tranCookie = from.tranCookie;
            return response;
        }
    }
}
