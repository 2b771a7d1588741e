namespace WelsaLor.ReceiptData
{
    /// <summary>
    /// The receipt layout a request asks for; ReceiptUtil.GetReceiptFormatter fills in no
    /// margin, 40 columns and "\n" for what is not given.
    /// </summary>
    public interface IReceiptFormatParams
    {
        int? ReceiptWidth { get; }
        int? ReceiptMargin { get; }
        string ReceiptEol { get; }
    }
}
