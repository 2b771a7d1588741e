/*
 * Wraps EasyRegistry to read and write string values and passes the caller's default through on
 * reads. The overloads differ only in the key path. With no key, the fixed HKEY_LOCAL_MACHINE path
 * in pellarenKey is used. A single key argument is taken as a full path. A rootKey and key pair
 * are joined as rootKey, then PellarenSubKey, a backslash, and key.
 */
using Microsoft.Win32;
using System.Linq;

namespace OperaServiceLibrary
{
    public static class Registry
    {
        //function for retrieving application settings from the FCC registry
        public static string GetValue(string value, string defaultValue)
        {
            // Uses the fixed path built once in pellarenKey.
            return Atlas.Utilities.EasyRegistry.GetValue<string>(pellarenKey, 
                value, 
                defaultValue /* some defaultvalue that implies that threre was a problem reading the value */,
                RegistryView.Default,
                RegistryOptions.None, 
                RegistryValueOptions.None);

        }

        /// <summary>
        /// Here key must be a complete path that includes the hive.
        /// </summary>
        public static string GetValue(string key, string value, string defaultValue)
        {
            return Atlas.Utilities.EasyRegistry.GetValue<string>(key,
              value,
              defaultValue /* some defaultvalue that implies that threre was a problem reading the value */,
              RegistryView.Default,
              RegistryOptions.None,
              RegistryValueOptions.None);
        }

        public static string GetValue(string rootKey, string key, string value, string defaultValue)
        {
            // With rootKey "HKEY_CURRENT_USER" and key "Settings", the path is that hive followed
            // by PellarenSubKey and "\Settings". rootKey therefore needs no trailing backslash.
            return Atlas.Utilities.EasyRegistry.GetValue<string>(rootKey + PellarenSubKey + "\\" + key,
              value,
              defaultValue /* some defaultvalue that implies that threre was a problem reading the value */,
              RegistryView.Default,
              RegistryOptions.None,
              RegistryValueOptions.None);
        }

        public static void SetValue(string name, string value)
        {
            // Every setter passes RegistryValueKind.Unknown, the default view and options, and a
            // null last argument.
            Atlas.Utilities.EasyRegistry.SetValue(pellarenKey,
                name,
                value,
                RegistryValueKind.Unknown,
                RegistryView.Default,
                RegistryOptions.None,
                null);
        }

        public static void SetValue(string key, string name, string value)
        {
            Atlas.Utilities.EasyRegistry.SetValue(key,
                name,
                value,
                RegistryValueKind.Unknown,
                RegistryView.Default,
                RegistryOptions.None,
                null);
        }

        public static void SetValue(string rootKey, string key, string name, string value)
        {
            Atlas.Utilities.EasyRegistry.SetValue(rootKey + PellarenSubKey + "\\" + key,
                name,
                value,
                RegistryValueKind.Unknown,
                RegistryView.Default,
                RegistryOptions.None,
                null);
        }

        private const string pellaRenRootKey = "HKEY_LOCAL_MACHINE";
        /// <summary>
        /// Starts with a backslash so it can be appended directly to a hive name. It is public so
        /// callers can build the same paths.
        /// </summary>
        public const string PellarenSubKey = "\\Software\\Pellaren\\FreewayCommerceConnect";
        private static string pellarenKey = "HKEY_LOCAL_MACHINE" + PellarenSubKey;        
    }
}
