/*
 * Collects devices reported during a search. Each non-null device with a non-empty name becomes
 * the device's current device, is appended to discoveredDevices and sets the wait signal, so
 * WaitForResponse returns on the first such discovery.
 */
using melmelor;
using System.Collections.Generic;

namespace LorroTra.Handlers
{
    public class DeviceSearchListener : BaseHandler, SearchListener
    {
        private RoamMsrLibDevice _device;

        internal DeviceSearchListener(RoamMsrLibDevice device)
        {
            _device = device;
        }

        public List<Device> discoveredDevices = new List<Device>();

        public void onDeviceDiscovered(Device devObj)
        {
            if (devObj == null)
            {
                return;
            }

            if (devObj.getDeviceName().Length > 0)
            {
                _device.SetDevice(devObj);
                discoveredDevices.Add(devObj);
                _responseSignal.Set();
            }
        }

        /// <summary>
        /// This method is NO-OP in this class
        /// </summary>
        public void onDiscoveryComplete()
        {
        }


    }
}
