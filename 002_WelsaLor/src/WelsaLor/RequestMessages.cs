using System.Xml.Serialization;
using WelsaLor.Meta;

namespace WelsaLor
{
    /// <summary>
    /// Interface for transport (error) requests that must be handled concurrently to the
    /// operation that generated the transport request.
    /// </summary>
    public interface ITransportRequest
    {
        /// <summary>
        /// Get the message class that corresponds to the response expected by this request.
        /// </summary>
        /// <returns>The response message class.</returns>
        MessageBase GetResponseMessage();
    }

    /// <summary>
    /// The ErrorRequest class represents an error condition which occurs outside the
    /// liklihood of posting an immediate error within the responseQueue, such as
    /// a device edit check, invalid configuration or so on.  ErrorRequest models
    /// what can otherwise be just thought of as a ()->void function, designated,
    /// coincidentally, to throw to the UI.
    /// </summary>
    public class ErrorRequest : RequestBase, ITransportRequest
    {
        /// <summary>
        /// Transport request whose answer is the error it carries, so a null ErrorData gives a null
        /// response message.
        /// </summary>
        private ErrorResponse _errorData;
        /// <summary>
        /// Always a transport request, so it is handled apart from the operation that raised it.
        /// </summary>
        public override RequestType RequestType { get { return RequestType.Transport; } }
        public ErrorResponse ErrorData { get { return _errorData; } set { _errorData = value; } }
        public ErrorRequest(ErrorResponse errData) { ErrorData = errData; }
        public MessageBase GetResponseMessage() { return ErrorData; }
    }
}
