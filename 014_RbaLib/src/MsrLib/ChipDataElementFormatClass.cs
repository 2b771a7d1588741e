namespace MsrLib
{
    /// <summary>
    /// The format of an EMV data element's value.
    /// </summary>
    public enum ChipDataElementFormatClass
    {
        Unknown = 0,
        Binary = 2,
        Bcd = 3,
        Text = 4,
        Track2 = 5,
    }
}
