/*
 * Exception type signalling that a payload failed validation.
 */
using System;

namespace PellaRen.RemoteUpdateCore.Exceptions
{
    public class PayloadValidationFailedException : Exception
    {
        public PayloadValidationFailedException(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeps the underlying error reachable through InnerException for callers.
        /// </summary>
        public PayloadValidationFailedException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
