/*
 * Contracts for device discovery. An enumerator receives a callback object, is started and
 * stopped, and can be polled with FindDevices. It reports devices back through the callbacks,
 * which expose a logger and whether new devices are accepted.
 */
using System;
using MsrLib.Logging;

namespace MsrLib {
    public interface IMsrDeviceEnumerator
    {
        void SetCallbackObject(IMsrDeviceEnumeratorCallbacks callbacks);

        void Start();

        EnumeratedDeviceCollection FindDevices(bool manuallyTriggered);

        void Stop();

    }

    public interface IMsrDeviceEnumeratorCallbacks
    {
        IMsrLogger Logger { get; }
        Boolean AcceptingNewDevices { get; }

        void DeviceAttached(EnumeratedDevice device);

        /// <summary>
        /// Unlike DeviceAttached, this form returns a Boolean result to the enumerator.
        /// </summary>
        Boolean DeviceAttachedSync(EnumeratedDevice device);
    }

}
