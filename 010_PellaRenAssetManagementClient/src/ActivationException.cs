using System;

namespace PellaRen.AssetManagement.Client
{
    /// <summary>
    /// Represents activation errors
    /// </summary>
    public class ActivationException : ApplicationException
    {
        public ActivationException(ActivationError activationError, Exception innerException)
            : base(activationError.ToString(), innerException)
        {
            ActivationError = activationError;
        }

        public ActivationException(ActivationError activationError)
            : this(activationError, null)
        {
        }

        public ActivationError ActivationError { get; }
    }
}
