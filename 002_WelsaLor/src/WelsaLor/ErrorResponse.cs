using System.Xml.Serialization;
using System.ComponentModel;
using WelsaLor.Meta;
using MsrLib;

namespace WelsaLor
{
    /// <summary>
    /// Container for error codes that the Service Application might not have available while processing responses and errors
    /// </summary>
    [MessageStructure("ERROR")]
    public class ErrorResponse : ResponseBase
    {
        /// <summary>
        /// Carries its data only through ResponseBase; the message name comes from the attribute.
        /// </summary>
        public ErrorResponse()
        {
        }
    }
}
