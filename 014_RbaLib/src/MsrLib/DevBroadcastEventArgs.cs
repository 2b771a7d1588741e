/*
 * Carries one device-change notification to handlers, pairing the event type with the decoded
 * broadcast data, and inherits the Cancel flag from CancelEventArgs.
 */
using System;
using System.ComponentModel;

namespace MsrLib
{
    [Serializable]
    public class DevBroadcastEventArgs : CancelEventArgs
    {
        private readonly DeviceEventType _eventType;
        private readonly DevBroadcastHeader _eventData;

        public bool CanCancel
        {
            get
            {
                // Only the two query event types give true; every other device event type reports
                // that it cannot be cancelled.
                return (_eventType == DeviceEventType.DeviceQueryRemove ||
                        _eventType == DeviceEventType.QueryChangeConfig);
            }
        }

        public DevBroadcastEventArgs(DeviceEventType eventType, DevBroadcastHeader eventData)
        {
            _eventType = eventType;
            _eventData = eventData;
        }

        public DeviceEventType EventType
        {
            get { return _eventType; }
        }

        public DevBroadcastHeader EventData
        {
            get { return _eventData; }
        }
    }
}
