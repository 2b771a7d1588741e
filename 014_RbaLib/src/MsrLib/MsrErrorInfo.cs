using MsrLib;
using System;

namespace MsrLib
{
    #region MsrErrorInfo
    /// <summary>
    /// Information about an MSR Error, or a generic exception reported through MSR.
    /// </summary>
    [System.Serializable]
    public sealed class MsrErrorInfo
    {
        readonly int _errorCode;
        readonly string _message;
        readonly Exception _exception;

        public MsrErrorInfo(int errorCode, string message, Exception ex)
        {
            _errorCode = errorCode;
            // An empty message is stored as null, so Message is either null or non-empty.
            if(!String.IsNullOrEmpty(message))
                _message = message;
            _exception = ex;
        }

        /// <summary>
        /// The error that occurred.
        /// </summary>
        public int ErrorCode { get { return _errorCode; } }

        /// <summary>
        /// Formats the error code as a string, converting known errors codes to their integral
        /// descriptors and all other error codes to their hexadecimal equivalents.
        /// </summary>
        public string ErrorCodeString
        {
            get
            {
                // Values from -32768 to 65535 print in decimal. Other values print as 8 hex
                // digits, so -1 only prints as decimal and 0x20000001 prints as "0x20000001".
                if (_errorCode < Int16.MinValue || _errorCode > UInt16.MaxValue)
                {
                    // Render as hex
                    return "0x" + _errorCode.ToString("x8"); // Show properly as negative and sign-extended
                }
                else
                {
                    // Render as decimal, avoid sign issues
                    return _errorCode.ToString();
                }
            }
        }

        /// <summary>
        /// The optional error message.
        /// </summary>
        public string Message { get { return _message; } }

        /// <summary>
        /// The optional isolated/causal exception for this error.
        /// </summary>
        public Exception Exception { get { return _exception; } }

        /// <summary>
        /// A convenient readonly singleton for signalling operation starts when there's no device attached,
        /// appropriately developer-decorated.  This is to avoid allocation of a new instance for every such
        /// operation that fails.
        /// </summary>
        public static readonly MsrErrorInfo MsrDeviceNotAttached = new MsrErrorInfo(MsrErrors.MsrDeviceNotAttached, "No MSR device attached", null);
    }
    #endregion
}
