namespace MsrLib {
    /// <summary>
    /// An operation that captures a signature (IMsrDeviceInstance.OpenSigCapOperation).
    /// </summary>
    public interface IMsrSigCapOperation : IMsrOperation, System.IDisposable {
    }
}
