/*
 * Host-facing view of one device lane, identified by LaneId. It hands out the current device
 * instance and raises attach, removal and async events. It also lets the host search for a device
 * and control whether new devices attach automatically.
 */
using MsrLib.Logging;
using System;

namespace MsrLib {
    public interface IMsrDeviceEndpoint
    {

        int LaneId { get; }

        IMsrLogger Logger { get; set; }

        /// <summary>
        /// Passing true to Obsolete makes any use of Device a compile error, so callers must go
        /// through GetCurrentDevice.
        /// </summary>
        [Obsolete("Use GetCurrentDevice() instead AND READ THE REMARKS", true)]
        IMsrDeviceInstance Device { get; }

        IMsrDeviceInstance GetCurrentDevice();

        event EventHandler<DeviceChangeEventArgs> DeviceAttached;

        event EventHandler<DeviceChangeEventArgs> DeviceRemoved;

        void SetLaneOpen(bool open);

        event EventHandler<MsrEventArgs> AsyncEvent;


        HostSupportFactory HostSupportFactory { get; set; }
        

        #region Miscellaneous Methods

        Object Ioctl(int code, Object arg);


        /// <summary>
        /// Being nullable, this has a third state, null, separate from true and false.
        /// </summary>
        bool? AutoAttachNewDevices { get; set; }

        IMsrDeviceInstance FindDevice(bool manual);

        #endregion
    }
}
