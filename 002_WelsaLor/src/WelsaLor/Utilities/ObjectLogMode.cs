namespace WelsaLor.Utilities
{
    /// <summary>
    /// How an object is written to the log: on one line, or indented.
    /// </summary>
    public enum ObjectLogMode
    {
        OneLine,
        PrettyPrint,
        ScrubbedXml,
    }
}
