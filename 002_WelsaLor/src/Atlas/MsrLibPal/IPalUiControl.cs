/*
 * Declares UI hooks: a progress sink for RBA file writes, and signals that mark the device busy or
 * free.
 */
using MsrLib.Rba;

namespace Atlas.MsrLibPal
{
    public interface IPalUiControl
    {
        IRbaFileWriteEvents GetRbaFileWriteProgressObject();

        void SetDeviceBusy();

        void SetDeviceFree();
    }
}
