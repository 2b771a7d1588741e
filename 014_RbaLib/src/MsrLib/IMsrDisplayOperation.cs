/*
 * Operation for driving the device display, closed with End.
 */
namespace MsrLib {
    public interface IMsrDisplayOperation : IMsrOperation, System.IDisposable, IMsrUpdateDisplay {
        void End();
    }
}
