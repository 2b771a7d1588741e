namespace RbaLib.Upp.Messages
{
    /// <summary>Characters that structure a serialized UPP request.</summary>
    internal static class SerializationCharacters
    {
        /// <summary>FS, between the data fields of a request.</summary>
        public const char MessageDataDelimiter = '\x1C';
    }
}
