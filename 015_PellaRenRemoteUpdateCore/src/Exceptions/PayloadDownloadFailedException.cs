/*
 * Exception type signalling that a payload download failed.
 */
using System;

namespace PellaRen.RemoteUpdateCore.Exceptions
{
    public class PayloadDownloadFailedException : Exception
    {
        public PayloadDownloadFailedException(string message) : base(message)
        {
        }

        /// <summary>
        /// Passes the cause to the base class, where it becomes InnerException.
        /// </summary>
        public PayloadDownloadFailedException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
