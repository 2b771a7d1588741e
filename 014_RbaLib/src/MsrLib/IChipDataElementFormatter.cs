namespace MsrLib
{
    /// <summary>
    /// Turns the value of a chip data element into text according to its format class.
    /// </summary>
    public interface IChipDataElementFormatter
    {
        ChipDataElementFormatClass FormatClass { get; }

        string GetStringValue(ChipDataElement element);
    }
}
