namespace MsrLib {
    /// <summary>
    /// An operation that reads a card without making a payment (IMsrDeviceInstance.OpenCardReadOperation).
    /// </summary>
    public interface IMsrCardReadOperation : IMsrOperation, System.IDisposable {
    }
}
