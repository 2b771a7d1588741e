namespace MsrLib {
    /// <summary>
    /// An operation that loads new keys into the device (IMsrDeviceInstance.OpenKeyExchangeOperation).
    /// </summary>
    public interface IMsrKeyExchangeOperation : IMsrOperation, System.IDisposable {
    }
}
