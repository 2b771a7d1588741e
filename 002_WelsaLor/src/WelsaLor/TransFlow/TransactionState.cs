namespace WelsaLor.TransFlow
{
    /// <summary>
    /// The state of the step-by-step payment flow of a lane.
    /// </summary>
    public enum TransactionState
    {
        Idle,
        TransActive,
        WaitingForRead,
        CardRead,
        WaitingForPaymentCommand,
        PaymentFlow,
        AuthorizationProcessing,
        ReferralProcessing,
        SignatureProcessing,
        PaymentApproved,
        Offline,
        OperationFailed,
        DeviceDisconnected,
        StartTrans,
    }
}
