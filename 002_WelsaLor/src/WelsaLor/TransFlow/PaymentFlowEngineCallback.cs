namespace WelsaLor.TransFlow
{
    /// <summary>
    /// The answer the payment flow engine waits for from the POS.
    /// </summary>
    public enum PaymentFlowEngineCallback
    {
        None,
        PaymentReferral,
        PaymentSignature,
        PaymentComplete,
    }
}
