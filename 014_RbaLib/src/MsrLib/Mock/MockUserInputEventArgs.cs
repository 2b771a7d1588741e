/*
 * Carries test-supplied input to a mock user-input operation. When it starts, the operation posts
 * one OneWay event marked as completing the operation, copying the type, result, input data and
 * key from the data the GetUserInput handler provided.
 */
using System;
using MsrLib.Logging;

namespace MsrLib.Mock
{
    public class MockUserInputEventArgs : EventArgs
    {
        public MockOperationEventData EventData;
        public UserInputOptions Options;
    }

    class MockUserInputOperation : MsrDeviceDriverBase.MsrDeviceOperationBase, IMsrUserInputOperation
    {
        private readonly UserInputOptions _options;
        private readonly MockOperationEventData _eventData;

        public MockUserInputOperation(MsrDeviceDriverBase driver, UserInputOptions options, MockOperationEventData eventData)
            : base(driver)
        {
            _options = options;
            _eventData = eventData;
        }

        public override MsrOperationType OperationType { get { return MsrOperationType.UserInput; } }

        /// <summary>
        /// Display updates are accepted and ignored.
        /// </summary>
        public void UpdateDisplay(UpdateDisplayOptions update)
        {
        }

        protected override void AbortOperationCore(string message)
        {
            // An abort only logs the message at Information level.
            _logShim.LogMessage(MsrLogLevel.Information, message);
        }

        protected override bool BeginOperationCore()
        {
            MsrOperationEventFields ef = new MsrOperationEventFields();
            ef.OperationType = OperationType;
            // OneWay together with OperationComplete marks this single event as the operation's
            // end, so no reply is expected.
            ef.NotificationType = MsrEventNotificationType.OneWay;
            ef.OperationComplete = true;
            ef.EventType = _eventData.EventType;
            ef.Result= _eventData.Result;
            ef.InputData = _eventData.InputData;
            ef.EventType = _eventData.EventType;
            ef.Key = _eventData.Key;
            PostAsyncEvent(ef);
            return true;
        }
    }
}
