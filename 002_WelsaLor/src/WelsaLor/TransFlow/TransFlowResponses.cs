/*
 * Response base types carrying the transaction cookie, the empty update-display response, and an
 * exception for an operation refused in the current state.
 */
using WelsaLor.ResourceStrings;
using System.ComponentModel;
using System.Xml.Serialization;

namespace WelsaLor.TransFlow
{
    public class TransactionStateResponseBase : ResponseBase
    {
    }

    public class TransactionSessionResponseBase : TransactionStateResponseBase
    {
        /// <summary>
        /// Serialized as tranCookie; this is the response-side counterpart of the request's cookie.
        /// </summary>
        [XmlElement("tranCookie")]
        [Category("2-Common")]
        [DefaultValue(0)]
        public int tranCookie { get; set; }
    }

    public class TransactionStateException : FccException
    {
        public TransactionStateException(string decisionCode, string errorCode, string responseMessage)
            : base(decisionCode, errorCode, responseMessage)
        {
        }

        /// <summary>
        /// Builds the refusal with decision "E" and error code "3150". Its message is the resource
        /// template formatted with the operation and the state name.
        /// </summary>
        public static TransactionStateException InvalidStateForOperation(string operation, string currentState)
        {
            return new TransactionStateException("E", "3150", string.Format(WelsaLor.ResourceStrings.ResourceStrings.Operation_Not_Valid_In_State, operation, currentState));
        }
    }

    [XmlRoot("updateDisplayResponse"), XmlType("updateDisplayResponse")]
    public class UpdateDisplayResponse : TransactionSessionResponseBase
    {
    }
}
