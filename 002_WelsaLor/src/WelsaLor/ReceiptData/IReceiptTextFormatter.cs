namespace WelsaLor.ReceiptData
{
    /// <summary>
    /// Turns receipt data into receipt text through a formatter of the requested width.
    /// </summary>
    public interface IReceiptTextFormatter
    {
        string GenerateReceiptText(ReceiptFormatter rf, ReceiptData rd);
    }
}
