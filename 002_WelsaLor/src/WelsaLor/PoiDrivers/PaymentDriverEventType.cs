namespace WelsaLor.PoiDrivers
{
    /// <summary>
    /// The event a payment driver reports to the flow engine.
    /// </summary>
    public enum PaymentDriverEventType
    {
        CardRead,
        Referral,
        VerifySignature,
        PaymentApproved,
        PaymentDeclined,
        ReceiptApproved,
        ReceiptDeclined,
    }
}
