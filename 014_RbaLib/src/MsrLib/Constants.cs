namespace MsrLib
{
    /// <summary>Bytes of the terminal link framing.</summary>
    internal static class Constants
    {
        /// <summary>STX, which opens a frame.</summary>
        public const byte StartOfText = 0x02;
    }
}
