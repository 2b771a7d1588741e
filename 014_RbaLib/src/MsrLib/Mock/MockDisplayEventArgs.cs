using System;

namespace MsrLib.Mock
{
    /// <summary>
    /// OnDisplay of the mock device: the display options and the operation opened for them.
    /// </summary>
    public class MockDisplayEventArgs : EventArgs
    {
        public DisplayOptions Options;
        public IMsrDisplayOperation Op;
    }

    /// <summary>
    /// A display operation of the mock device; display updates are ignored.
    /// </summary>
    class MockDisplayOperation : MsrDeviceDriverBase.MsrDeviceDisplayOperation
    {
        public MockDisplayOperation(MsrDeviceDriverBase owner, DisplayOptions options)
            : base(owner, options)
        {
        }

        protected override void UpdateDisplayCore(UpdateDisplayOptions update)
        {
        }

        protected override void AbortOperationCore(string message)
        {
        }

        protected override bool BeginOperationCore()
        {
            return true;
        }
    }
}
