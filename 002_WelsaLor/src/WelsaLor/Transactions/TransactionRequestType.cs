namespace WelsaLor.Transactions
{
    /// <summary>
    /// The kind of work a TransactionRequest asks for, as GetTransactionRequestType picks it from
    /// the request's flags; TransactionDispatcher runs one transaction class for each.
    /// </summary>
    public enum TransactionRequestType
    {
        PaymentFlow,
        DccInquiryOnly,
        Inquiry,
        CreateTokenOnly,
        ForceDeviceUpdate,
        CardTypeIsCheck,
        CardRead,
        GetSignature,
        SupportDeviceInfo,
        SupportDeviceReset,
        RunDccAndCapture,
    }
}
