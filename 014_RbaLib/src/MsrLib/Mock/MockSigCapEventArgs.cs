/*
 * Carries test-supplied signature data to a mock signature-capture operation. When it starts, that
 * operation posts a single completed SignatureData event and needs no further input.
 */
using System;
using MsrLib.SigCap;

namespace MsrLib.Mock
{
    public class MockSigCapEventArgs : EventArgs
    {
        public MockOperationEventData EventData;
    }

    class MockSigCapOperation : MsrDeviceDriverBase.MsrDeviceOperationBase, IMsrSigCapOperation
    {
        private readonly MockSigCapEventArgs _eventData;

        public MockSigCapOperation(MsrDeviceDriverBase device, MockSigCapEventArgs eventData)
            : base(device)
        {
            _eventData = eventData;
            // Guarantees non-null event data so BeginOperationCore can read its fields without
            // checks.
            _eventData.EventData = _eventData.EventData ?? new MockOperationEventData();
        }

        public override MsrOperationType OperationType { get { return MsrOperationType.SigCap; } }

        /// <summary>
        /// An abort does nothing because the only event is already posted at start.
        /// </summary>
        protected override void AbortOperationCore(string message)
        {
        }

        protected override bool BeginOperationCore()
        {
            MsrOperationEventFields ef = new MsrOperationEventFields();
            ef.OperationType = OperationType;
            ef.NotificationType = MsrEventNotificationType.Informational;
            ef.OperationComplete = true;
            // Without supplied data, a fixed two-point signature is used.
            ef.SigCapData = _eventData.EventData.SigCapData ?? new SimpleSigCapData(new SigCapPoint[] { new SigCapPoint(10, 20), new SigCapPoint(20, 10) });
            ef.EventType = MsrEventType.SignatureData;
            // A key of None is replaced by SigCap. Any other key is passed through as given.
            ef.Key = _eventData.EventData.Key != MsrDeviceKeys.None ? _eventData.EventData.Key : MsrDeviceKeys.SigCap;
            ef.Result = _eventData.EventData.Result;
            PostAsyncEvent(ef);
            return true;
        }
    }
}
