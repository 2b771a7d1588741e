using System;

namespace PellaRen.AssetManagement.Client
{
    /// <summary>
    /// Represents validation errors
    /// </summary>
    public class ValidationException : ApplicationException
    {
        /// <summary>
        /// Initializes a new instance of ValidationException
        /// </summary>
        /// <param name="validationError">ValidationError value</param>
        /// <param name="innerException">Inner Exception</param>
        public ValidationException(ValidationError validationError, Exception innerException)
            : base(validationError.ToString(), innerException)
        {
            // The base message is the ToString text of the code, and the code itself stays
            // readable through ValidationError.
            ValidationError = validationError;
        }

        /// <summary>
        /// Initializes a new instance of ValidationException
        /// </summary>
        /// <param name="validationError">ValidationError value</param>
        public ValidationException(ValidationError validationError)
            : this(validationError, null)
        {
        }

        /// <summary>
        /// Retrieves a value indicating the ValidationError
        /// </summary>
        public ValidationError ValidationError { get; }
    }
}
