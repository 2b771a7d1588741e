namespace RbaLib
{
    /// <summary>
    /// Parses a reply message from the terminal; false when the message is not the reply looked for.
    /// </summary>
    internal delegate bool TryParseFunc<T>(string s, out T result);
}
