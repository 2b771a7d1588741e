/*
 * Exception that carries an MsrOperationResult and, for device errors, the numeric code and
 * message taken from an MsrErrorInfo. Only the MsrErrorInfo constructor sets ErrorCode and
 * ErrorMessage and marks the result as DeviceError.
 */
using System;

namespace MsrLib
{
    [Serializable]
    public class MsrFailureException : MsrException
    {
        private int _errorCode;

        private string _errorMessage;

        private MsrOperationResult _operationResult;

        public int ErrorCode
        {
            get { 
                return _errorCode; 
            }
            private set { 
                _errorCode = value; 
            }
        }

        public string ErrorMessage
        {
            get { 
                return _errorMessage; 
            }
            private set { 
                _errorMessage = value; 
            }
        }

        public MsrOperationResult OperationResult
        {
            get { 
                return _operationResult; 
            }
            private set { 
                _operationResult = value; 
            }
        }

        /// <summary>
        /// The result defaults to Unspecified, ErrorCode stays 0 and ErrorMessage stays null.
        /// </summary>
        public MsrFailureException(string message) : this(message, MsrOperationResult.Unspecified)
        {
        }

        public MsrFailureException(string message, MsrOperationResult result) : base(message)
        {
            _operationResult = result;
        }

        /// <summary>
        /// Builds the message as method, code string and message. For example, method "Open", code
        /// string "E12" and message "busy" give "Open: E12 / busy". The info's exception becomes
        /// the inner exception.
        /// </summary>
        public MsrFailureException(string method, MsrErrorInfo msrerr) 
            : base(string.Format("{0}: {1} / {2}", method, msrerr.ErrorCodeString, msrerr.Message), msrerr.Exception)
        {
            ErrorCode = msrerr.ErrorCode;
            ErrorMessage = msrerr.Message;
            _operationResult = MsrOperationResult.DeviceError;
        }
    }
}
