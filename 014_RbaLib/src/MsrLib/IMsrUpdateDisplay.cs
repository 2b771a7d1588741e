/*
 * One-method contract shared by the payment and display operations.
 */
namespace MsrLib {
    public interface IMsrUpdateDisplay {
        void UpdateDisplay(UpdateDisplayOptions update);
    }
}
