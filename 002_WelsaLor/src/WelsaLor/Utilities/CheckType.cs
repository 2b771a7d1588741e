namespace WelsaLor.Utilities
{
    /// <summary>
    /// The check-digit algorithm of a CheckDigit.
    /// </summary>
    public enum CheckType
    {
        Damm,
    }
}
