namespace MsrLib {
    /// <summary>
    /// An operation that prompts for input or shows a form (IMsrDeviceInstance.OpenUserInputOperation).
    /// </summary>
    public interface IMsrUserInputOperation : IMsrOperation, System.IDisposable, IMsrUpdateDisplay {
    }
}
