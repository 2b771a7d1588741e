namespace RbaLib.Upp.Messages
{
    /// <summary>Shared layout of UPP request and response data.</summary>
    internal static class Request
    {
        /// <summary>FS, between the data fields of a message.</summary>
        public const char RequestDataSeparator = '\x1C';
    }
}
