namespace WelsaLor.TransFlow
{
    /// <summary>
    /// The event a waitEvent call returns to the POS.
    /// </summary>
    public enum TransactionEventType
    {
        CompatibilityCheck,
        PaymentCard,
        PaymentReferral,
        PaymentSignature,
        PaymentApproved,
        PaymentDeclined,
    }
}
