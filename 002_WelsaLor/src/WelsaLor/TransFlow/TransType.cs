namespace WelsaLor.TransFlow
{
    /// <summary>
    /// The type of a payment asked for by beginPayment.
    /// </summary>
    public enum TransType
    {
        Payment,
        Refund,
        Verify,
    }
}
