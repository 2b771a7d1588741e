namespace RbaLib.Upp.Utilities
{
    /// <summary>Separators of the RBA-style message payload.</summary>
    internal static class RbaConstants
    {
        /// <summary>FS, between the fields of a message.</summary>
        public const byte FieldSeparator = 0x1C;
    }
}
