namespace PellaRen.StoreAndForwardComponent.Enums
{
    /// <summary>
    /// Data format ids stored with request and response data.
    /// </summary>
    public static class ResponseDataFormat
    {
        /// <summary>
        /// Encoded by the handler; requests are stored with the same format id.
        /// </summary>
        public const int Serialized = 1;
    }
}
