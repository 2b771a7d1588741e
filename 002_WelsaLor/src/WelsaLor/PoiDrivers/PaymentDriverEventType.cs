namespace WelsaLor.PoiDrivers
{
    /// <summary>
    /// The event a payment driver reports to the flow engine. The receipt names are the payment
    /// result under the name the gateway response gives it.
    /// </summary>
    public enum PaymentDriverEventType
    {
        CardRead,
        Referral,
        VerifySignature,
        PaymentApproved,
        PaymentDeclined,
        ReceiptApproved = PaymentApproved,
        ReceiptDeclined = PaymentDeclined,
    }
}
