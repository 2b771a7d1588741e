namespace MsrLib {
    /// <summary>
    /// Callbacks of a CardRead event: the caller may replace the payment options before the
    /// payment goes on.
    /// </summary>
    public interface ICardReadEventCallbacks : IMsrEventCallbacks
    {
        void UpdatePaymentOptions(PaymentOptions options);

        PaymentOptions NewPaymentOptions { get; }
    }
}
