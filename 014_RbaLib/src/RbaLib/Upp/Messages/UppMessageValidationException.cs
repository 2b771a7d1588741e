namespace RbaLib.Upp.Messages
{
    using System;

    /// <summary>
    /// An exception that is thrown when a UppMessage fails validation.
    /// </summary>
    internal class UppMessageValidationException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UppMessageValidationException"/> class.
        /// </summary>
        public UppMessageValidationException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UppMessageValidationException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public UppMessageValidationException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UppMessageValidationException"/> class with the specified inner exception.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that is the cause of the current exception, or a null reference if no inner exception is specified.</param>
        public UppMessageValidationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
