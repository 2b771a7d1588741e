using System;

namespace WelsaLor.Exceptions
{
    /// <summary>
    /// Thrown when a <see cref="ILane"/> has no <see cref="IPoiDevice"/> included, making the intended operation impossible.
    /// </summary>
    internal class NoDeviceAttachedToLaneException : Exception
    {
        /// <summary>
        /// Contains the intended response data that should be used in this situation
        /// </summary>
        public readonly TransactionResponse NoDeviceResponse;

        #region Constructors
        public NoDeviceAttachedToLaneException(TransactionResponse response)
        {
            // A null response is rejected, so NoDeviceResponse is never null.
            NoDeviceResponse = response
                ?? throw new System.ArgumentNullException(nameof(response));
        }

        public NoDeviceAttachedToLaneException(TransactionResponse response, string message) : base(message)
        {
            NoDeviceResponse = response
                ?? throw new System.ArgumentNullException(nameof(response));
        }

        public NoDeviceAttachedToLaneException(TransactionResponse response, string message, Exception innerException) : base(message, innerException)
        {
            NoDeviceResponse = response
                ?? throw new System.ArgumentNullException(nameof(response));
        }
        #endregion
    }
}
