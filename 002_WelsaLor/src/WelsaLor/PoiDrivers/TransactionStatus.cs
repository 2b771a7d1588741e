namespace WelsaLor.PoiDrivers
{
    /// <summary>
    /// The outcome of a payment on the device.
    /// </summary>
    public enum TransactionStatus
    {
        Processing,
        Approved,
        Declined,
        Timeout,
    }
}
