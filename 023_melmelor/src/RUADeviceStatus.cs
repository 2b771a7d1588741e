/*
 * Translates between DeviceStatus values and integer codes through a pair of dictionaries that are
 * filled lazily on the first lookup in either direction; unmapped statuses yield 99 and unmapped
 * codes yield null.
 */
using System.Collections.Generic;

namespace melmelor
{
    public static class RUADeviceStatus
    {
        private static Dictionary<DeviceStatus, int> deviceStatusToNameMapping = new Dictionary<DeviceStatus, int>();
        private static Dictionary<int, DeviceStatus> nameToDeviceStatusMapping = new Dictionary<int, DeviceStatus>();

        private static void initialize()
        {
            roam_addDeviceStatus(DeviceStatus.OPEN_DEVICE_SUCCESS, 0);
            roam_addDeviceStatus(DeviceStatus.OPEN_DEVICE_FAILED, -1);
            roam_addDeviceStatus(DeviceStatus.OPEN_DEVICE_FAILED, 99);
        }

        /// <summary>
        /// An ArgumentException from a duplicate key is swallowed. Because the forward Add runs
        /// first, a repeated status leaves both dictionaries unchanged, while a repeated code would
        /// leave only the forward entry.
        /// </summary>
        private static void roam_addDeviceStatus(DeviceStatus dt, int val)
        {
            try
            {
                deviceStatusToNameMapping.Add(dt, val);
                nameToDeviceStatusMapping.Add(val, dt);
            }
            catch (System.ArgumentException)
            {
            }
        }

        /// <summary>
        /// Scans the pairs linearly; a status with no entry returns 99.
        /// </summary>
        public static int getCodeFromDeviceStatus(DeviceStatus p)
        {
            if (deviceStatusToNameMapping.Count == 0)
            {
                initialize();
            }
            
            foreach (KeyValuePair<DeviceStatus, int> kvPair in deviceStatusToNameMapping)
            {
                if (kvPair.Key == p)
                {
                    return kvPair.Value;
                }
            }

            return 99;
        }
        
        /// <summary>
        /// Example: 0 gives OPEN_DEVICE_SUCCESS, -1 gives OPEN_DEVICE_FAILED, and any code without
        /// an entry gives null.
        /// </summary>
        public static DeviceStatus? getDeviceStatusFromCode(int code)
        {
            if (nameToDeviceStatusMapping.Count == 0)
            {
                initialize();
            }

            foreach (KeyValuePair<int, DeviceStatus> kvPair in nameToDeviceStatusMapping)
            {
                if (kvPair.Key == code)
                {
                    return kvPair.Value;
                }
            }

            return null;
        }
    }
}
