using WelsaLor.ResourceStrings;
using System.ComponentModel;
using System.Xml.Serialization;

namespace WelsaLor.TransFlow
{
    public abstract class TransactionStateRequestBase : RequestBase
    {
    }

    /// <summary>
    /// Every session request carries the transaction cookie that states compare against the current
    /// transaction.
    /// </summary>
    public abstract class TransactionSessionRequestBase : TransactionStateRequestBase, ITransactionFlowRequest
    {
        [XmlElement("tranCookie")]
        [Category("2-Common")]
        [DefaultValue(0)]
        public int tranCookie { get; set; }
    }

    // A collection of protocol commands that exist to support distributed transaction flow
    // specifically, these are operations that are specifically useful for a host with multiple
    // pieces of hardware under its control simultaneously

    [XmlRoot("updateDisplayRequest"), XmlType("updateDisplayRequest")]
    public class UpdateDisplayRequest : TransactionSessionRequestBase, IRequestBase<UpdateDisplayResponse>
    {
        /// <summary>
        /// Returns an empty response of the right type for error paths to fill in.
        /// </summary>
        public UpdateDisplayResponse CreateErrorResponseObject()
        {
            return new UpdateDisplayResponse();
        }
        [XmlElement("displayData")]
        public DisplayData DisplayData { get; set; }

        public override RequestType RequestType { get { return WelsaLor.RequestType.UpdateDisplay; } }
    }

    static class Mixin
    {
        /// <summary>
        /// Passes the failed step's response on, with false as the second argument, as the error
        /// answer to the original request.
        /// </summary>
        public static TResponse InvalidCookieRecoveryFailed<TResponse>(this IRequestBase<TResponse> request, TransactionSessionResponseBase failedStepResponse)
            where TResponse : TransactionSessionResponseBase
        {
            return request.CreateErrorResponse(failedStepResponse, false);
        }

        /// <summary>
        /// Like a failed prerequisite: a failed step's outcome, with its cookie, answers the request;
        /// after a step that succeeded, null tells ExecuteHandler to run the request in the new state.
        /// </summary>
        public static TResponse ConvertFailure<TResponse>(this IRequestBase<TResponse> request, ResponseBase stepResponse)
            where TResponse : ResponseBase
        {
            return stepResponse.Decision != "A" ? request.CreateErrorResponse(stepResponse) : null;
        }
    }
}
