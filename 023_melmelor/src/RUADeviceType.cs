/*
 * Maps each listed DeviceType to its display name and back, filling both dictionaries on first
 * use; unknown types give "<unknown>" and unknown names give null.
 */
using System.Collections.Generic;

namespace melmelor
{
    public static class RUADeviceType
    {
        private static Dictionary<DeviceType, string> deviceTypeToNameMapping = new Dictionary<DeviceType, string>();
        private static Dictionary<string, DeviceType> nameToDeviceTypeMapping = new Dictionary<string, DeviceType>();

        private static void initialize()
        {
            roam_adddeviceType(DeviceType.RP750x, "RP750x");
            roam_adddeviceType(DeviceType.RP450c, "RP450c");
            roam_adddeviceType(DeviceType.MOBY3000, "MOBY3000");
            roam_adddeviceType(DeviceType.RP45BT, "RP45BT");
            roam_adddeviceType(DeviceType.MOBY8500, "MOBY8500");
            roam_adddeviceType(DeviceType.RP45USB, "RP45USB");
            roam_adddeviceType(DeviceType.MOBY5500, "MOBY5500");
            roam_adddeviceType(DeviceType.MOBY6500, "MOBY6500");
        }

        /// <summary>
        /// A duplicate key makes Add throw, and the catch drops the entry silently. Since the
        /// forward Add runs first, a repeated type leaves both maps unchanged, while a repeated
        /// name would leave only the forward entry.
        /// </summary>
        private static void roam_adddeviceType(DeviceType dt, string s)
        {
            try
            {
                deviceTypeToNameMapping.Add(dt, s);
                nameToDeviceTypeMapping.Add(s, dt);
            }
            catch (System.ArgumentException)
            {
            }
        }

        public static string getStringFromDeviceType(DeviceType p)
        {
            if (deviceTypeToNameMapping.Count == 0)
            {
                initialize();
            }

            foreach (KeyValuePair<DeviceType, string> kvPair in deviceTypeToNameMapping)
            {
                if (kvPair.Key == p)
                {
                    return kvPair.Value;
                }
            }

            return "<unknown>";
        }

        /// <summary>
        /// The emptiness check looks at the reverse dictionary, but the search scans the forward
        /// dictionary by value. The comparison is ordinal and case-sensitive, so "RP45BT" matches
        /// while "rp45bt" returns null.
        /// </summary>
        public static DeviceType? getDeviceTypeFromString(string s)
        {
            if (nameToDeviceTypeMapping.Count == 0)
            {
                initialize();
            }

            foreach (KeyValuePair<DeviceType, string> kvPair in deviceTypeToNameMapping)
            {
                if (kvPair.Value == s)
                {
                    return kvPair.Key;
                }
            }

            return null;
        }
    }
}
