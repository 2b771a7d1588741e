/*
 * Declares a serializable exception carrying a message and an optional underlying cause.
 */
using System;

namespace MsrLib
{
    #region Exception test
    [Serializable()]
    public class MsrException : System.Exception
    {
        public MsrException(string message) : base(message) { }
        /// <summary>
        /// Passes the cause on as InnerException.
        /// </summary>
        public MsrException(string message, System.Exception inner) : base(message, inner) { }
    }
    #endregion
}
