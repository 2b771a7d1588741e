namespace WelsaLor.TransFlow
{
    /// <summary>
    /// The cardholder verification used for a payment.
    /// </summary>
    public enum PaymentCvm
    {
        None,
        Unknown,
        Pin,
        Signature,
        ConsumerDevice,
    }
}
