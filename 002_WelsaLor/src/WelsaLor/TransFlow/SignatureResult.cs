namespace WelsaLor.TransFlow
{
    /// <summary>
    /// The POS's verdict on a captured signature.
    /// </summary>
    public enum SignatureResult
    {
        Accepted,
        Rejected,
    }
}
