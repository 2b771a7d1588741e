using System;

namespace WelsaLor
{
    /// <summary>
    /// An error that carries the decision, error code and message to send back to the POS; the
    /// dispatcher turns it into an error response of the request's type.
    /// </summary>
    public class FccException : Exception
    {
        public string DecisionCode { get; private set; }
        public string ErrorCode { get; private set; }
        public string ResponseMessage { get; private set; }

        public FccException(string decisionCode, string errorCode, string responseMessage)
            : base(responseMessage)
        {
            DecisionCode = decisionCode;
            ErrorCode = errorCode;
            ResponseMessage = responseMessage;
        }
    }
}
