using MsrLib.Logging;
using melmelor;

namespace LorroTra.Handlers
{
    /// <summary>
    /// Handler for receiving device connection status callbacks.
    /// </summary>
    public class DeviceStatusHandler : BaseHandler, melmelor.DeviceStatusHandler
    {
        private readonly RoamMsrLibDevice _device;

        /// <summary>
        /// True if the Roam MSR device is connected.
        /// </summary>
        public bool IsConnected { get; set; }

        /// <summary>
        /// True if the Roam MSR device is disconnected.
        /// </summary>
        public bool IsDisconnected { get; set; } = true;

        /// <summary>
        /// Constructor for device status.
        /// </summary>
        /// <param name="device">MsrLibDevice pointer to device.</param>
        internal DeviceStatusHandler(RoamMsrLibDevice device)
        {
            _device = device;
        }

        /// <summary>
        /// Call-back method for device connection.
        /// </summary>
        public void onConnected()
        {
            _device.Log(MsrLogLevel.Debug, "RoamMsrDevice.onConnected");
            // IsConnected is not set here; whoever owns this handler sets it.
            IsDisconnected = false;
            _responseSignal.Set();
        }

        /// <summary>
        /// Call-back method for device disconnection.
        /// </summary>
        public void onDisconnected()
        {
            // The disconnect is logged only once, on the transition from connected to
            // disconnected.
            if (!IsDisconnected)
            {
                _device.Log(MsrLogLevel.Debug, "RoamMsrDevice.onDisconnected");
                IsDisconnected = true;
            }

            // Detach is called only if the owner marked the device as connected, so disconnects
            // during setup do not detach it.
            if (IsConnected)
            {
                _device.Detach();
            }
        }

        /// <summary>
        /// Call-back method for device errors.
        /// </summary>
        /// <param name="str">Error message from Roam MSR Device.</param>
        public void onError(string errorMessage)
        {
            _device.Log(MsrLogLevel.Debug, "RoamMsrDevice.onError: " + errorMessage);
            // Any error is treated as a disconnect, and the device is always detached.
            IsDisconnected = true;
            _device.Detach();
        }
    }
}
