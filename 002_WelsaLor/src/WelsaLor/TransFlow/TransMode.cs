namespace WelsaLor.TransFlow
{
    /// <summary>
    /// The mode of a payment asked for by beginPayment.
    /// </summary>
    public enum TransMode
    {
        Unspecified,
        Sale,
        Auth,
        Refund,
    }
}
