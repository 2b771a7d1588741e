namespace WelsaLor.Utilities
{
    /// <summary>
    /// How Ascii.FromBinary writes a control character: &lt;STX&gt;, [STX], or &amp;lt;STX&amp;gt;
    /// for HTML.
    /// </summary>
    public enum EncodeMode
    {
        Printable,
        Square,
        HtmlEncode,
    }
}
