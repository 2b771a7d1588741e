using System;
using Microsoft.Win32;

namespace Atlas.Utilities
{
    /// <summary>
    /// Reads and writes single registry values addressed by a full key path
    /// ("HKEY_LOCAL_MACHINE\Software\..."), in the registry view asked for.
    /// </summary>
    public static class EasyRegistry
    {
        /// <summary>
        /// The value, or defaultValue when the key or value is missing or not of type T.
        /// </summary>
        public static T GetValue<T>(string keyPath, string valueName, T defaultValue, RegistryView view,
            RegistryOptions options, RegistryValueOptions valueOptions)
        {
            string subKey;
            using (RegistryKey baseKey = OpenBaseKey(keyPath, view, out subKey))
            using (RegistryKey key = baseKey.OpenSubKey(subKey, false))
            {
                if (key == null)
                    return defaultValue;
                object value = key.GetValue(valueName, null, valueOptions);
                return value is T ? (T)value : defaultValue;
            }
        }

        /// <summary>
        /// The value converted to a string, whatever its registry type, or defaultValue when it is
        /// missing.
        /// </summary>
        public static string GetValueAsString(string keyPath, string valueName, string defaultValue, RegistryView view,
            RegistryOptions options, RegistryValueOptions valueOptions)
        {
            object value = GetValue<object>(keyPath, valueName, null, view, options, valueOptions);
            return value == null ? defaultValue : Convert.ToString(value);
        }

        /// <summary>
        /// Writes the value, creating the key when needed. RegistryValueKind.Unknown lets the type
        /// follow the value.
        /// </summary>
        public static void SetValue(string keyPath, string valueName, object value, RegistryValueKind kind, RegistryView view,
            RegistryOptions options, System.Security.AccessControl.RegistrySecurity security)
        {
            string subKey;
            using (RegistryKey baseKey = OpenBaseKey(keyPath, view, out subKey))
            using (RegistryKey key = security == null
                ? baseKey.CreateSubKey(subKey, RegistryKeyPermissionCheck.ReadWriteSubTree, options)
                : baseKey.CreateSubKey(subKey, RegistryKeyPermissionCheck.ReadWriteSubTree, options, security))
            {
                key.SetValue(valueName, value, kind);
            }
        }

        private static RegistryKey OpenBaseKey(string keyPath, RegistryView view, out string subKey)
        {
            int sep = keyPath.IndexOf('\\');
            string hive = sep < 0 ? keyPath : keyPath.Substring(0, sep);
            subKey = sep < 0 ? string.Empty : keyPath.Substring(sep + 1);
            return RegistryKey.OpenBaseKey(ParseHive(hive), view);
        }

        private static RegistryHive ParseHive(string hive)
        {
            switch (hive.ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE":
                case "HKLM":
                    return RegistryHive.LocalMachine;
                case "HKEY_CURRENT_USER":
                case "HKCU":
                    return RegistryHive.CurrentUser;
                case "HKEY_CLASSES_ROOT":
                    return RegistryHive.ClassesRoot;
                case "HKEY_USERS":
                    return RegistryHive.Users;
                case "HKEY_CURRENT_CONFIG":
                    return RegistryHive.CurrentConfig;
                default:
                    throw new ArgumentException("Unknown registry hive: " + hive);
            }
        }
    }
}
