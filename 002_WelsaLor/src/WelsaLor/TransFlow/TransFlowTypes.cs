namespace WelsaLor.TransFlow
{
    /// <summary>
    /// A request of the step-by-step flow that names the transaction it belongs to.
    /// </summary>
    public interface ITransactionFlowRequest
    {
        int tranCookie { get; set; }
    }
}
