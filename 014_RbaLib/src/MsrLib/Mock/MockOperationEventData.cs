using System;

namespace MsrLib.Mock
{
    /// <summary>
    /// What a test scripts for one event of the mock device. The Raise methods of MockMsrDevice
    /// hand the fields to the driver, which sets the event type itself.
    /// </summary>
    public class MockOperationEventData
    {
        internal readonly MsrOperationEventFields _data = new MsrOperationEventFields();

        public MsrEventType EventType { get { return _data.EventType; } set { _data.EventType = value; } }

        public MsrOperationResult Result { get { return _data.Result; } set { _data.Result = value; } }

        public MsrDeviceKeys Key { get { return _data.Key; } set { _data.Key = value; } }

        public SecuredString InputData { get { return _data.InputData; } set { _data.InputData = value; } }

        public ISigCapData SigCapData { get { return _data.SigCapData; } set { _data.SigCapData = value; } }
    }
}
