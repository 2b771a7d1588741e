/*
 * Lists the chip data element format classes and the formatter contract that turns an element into
 * a string for one class.
 */
namespace OperaServiceLibrary.ChasePay
{
    public enum ChipDataElementFormatClass
    {
        Unknown = 0,
        Binary = 2,
        Bcd = 3,
        Text = 4,
        Track2 = 5,
    }

    public interface IChipDataElementFormatter
    {
        ChipDataElementFormatClass FormatClass { get; }

        string GetStringValue(ChipDataElement element);
    }
}
