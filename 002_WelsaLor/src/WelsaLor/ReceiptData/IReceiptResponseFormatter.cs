namespace WelsaLor.ReceiptData
{
    /// <summary>
    /// Sets the receipt fields of a POS response from the transaction request and response.
    /// </summary>
    public interface IReceiptResponseFormatter
    {
        void PopulateReceiptData(POSRequest preq, POSResponse prsp, TransactionRequest treq, TransactionResponse trsp);
    }
}
