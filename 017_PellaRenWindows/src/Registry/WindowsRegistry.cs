/*
 * Wraps a Windows registry key as hierarchical persisted data. The key is addressed by a full path
 * that begins with the local-machine or current-user hive name. The constructor fixes the hive
 * from that path. The enumeration methods reopen the key through the hive with the prefix
 * stripped, while single-value reads and writes pass the full path to the static Registry helpers.
 * ExportAsJson walks the tree through GetChildren, which wraps each subkey in a new instance, and
 * nests the values and children of every key into one indented JSON document.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using Newtonsoft.Json;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;

using PellaRen.Common.PersistedData;

namespace PellaRen.Windows.Registry
{
    public class WindowsRegistry : IHierarchicalPersistedData
    {
        const string HKLM = @"HKEY_LOCAL_MACHINE";
        const string HKCU = @"HKEY_CURRENT_USER";

        private readonly RegistryHive _hive;

        public virtual string Path { get; }

        /// <summary>
        /// Throws NotSupportedException unless the path starts with one of the two hive names, so
        /// every constructed instance holds a hive that GetHive(RegistryHive) can open.
        /// </summary>
        public WindowsRegistry(string path)
        {
            Path = path;
            _hive = GetHive(path);
        }

        private RegistryKey GetHive(RegistryHive hive)
        {
            switch (hive)
            {
                case RegistryHive.CurrentUser: return Microsoft.Win32.Registry.CurrentUser;
                case RegistryHive.LocalMachine: return Microsoft.Win32.Registry.LocalMachine;
                default: throw new NotSupportedException();
            }
        }
        /// <summary>
        /// Drops the hive name and the single separator after it, e.g.
        /// "HKEY_CURRENT_USER\Software\App" becomes "Software\App", which is the relative form
        /// OpenSubKey expects; a path without a known prefix comes back unchanged.
        /// </summary>
        private string StripHive(string path)
        {
            if (path.StartsWith(HKCU))
                return path.Substring(HKCU.Length + 1);
            else if (path.StartsWith(HKLM))
                return path.Substring(HKLM.Length + 1);
            else
                return path;
        }
        private RegistryHive GetHive(string registryPath)
        {
            if (registryPath.StartsWith(HKLM))
            {
                return RegistryHive.LocalMachine;
            }
            else if (registryPath.StartsWith(HKCU))
            {
                return RegistryHive.CurrentUser;
            }
            else
                throw new NotSupportedException();
        }

        public string ExportAsJson()
        {
            dynamic exData = new ExpandoObject();
            GetRegistryKey(exData, this);
            return JsonConvert.SerializeObject(exData, Formatting.Indented);
        }
        /// <summary>
        /// Fills exData with the key's path, a list of name/value entries and a list of child
        /// objects, each built by recursing into GetChildren, so the resulting JSON nests to the
        /// full depth of the tree.
        /// </summary>
        private static void GetRegistryKey(ExpandoObject exData, IHierarchicalPersistedData key)
        {
            dynamic currentKey = exData;
            currentKey.key = key.Path;
            currentKey.values = new List<ExpandoObject>();
            currentKey.keys = new List<ExpandoObject>();

            foreach (var value in key.GetValuesAsStrings())
            {
                dynamic entry = new ExpandoObject();
                entry.name = value.Key;
                entry.value = value.Value;
                currentKey.values.Add(entry);
            }

            foreach (var subKey in key.GetChildren())
            {
                var sub = new ExpandoObject();
                GetRegistryKey(sub, subKey);
                currentKey.keys.Add(sub);
            }
        }

        public string GetValueAsString(string key)
        {
            // Registry.GetValue yields null when the value is absent, which ConvertValueToString
            // turns into an empty string.
            var value = Microsoft.Win32.Registry.GetValue(Path, key, null);
            return ConvertValueToString(value);
        }

        private string ConvertValueToString(object value)
        {
            // Binary data becomes dash-separated hex pairs, e.g. bytes 0x01 and 0xAB give "01-AB";
            // multi-string values are joined one per line; anything else uses ToString.
            if (value is byte[])
            {
                return BitConverter.ToString((value as byte[]));
            }
            else if (value is string[])
            {
                return string.Join(Environment.NewLine, (value as string[]));
            }
            else 
            {
                return value?.ToString() ?? string.Empty;
            }

        }
        public T GetValue<T>(string key)
        {
            T defaultT = default(T);

            // A missing value yields default(T). A present one is converted with the invariant
            // culture, e.g. a stored "42" read as int gives 42. A failed conversion, such as "abc"
            // read as int, also falls back to default(T).
            var value = Microsoft.Win32.Registry.GetValue(Path, key, defaultT);

            var result = default(T);

            try
            {
                if (value != null)
                {
                    result = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                }
            }
            catch
            {
                return defaultT;
            }

            return result;
        }
        public void SetValue<T>(string key, T value)
        {
            // Longs are written explicitly as QWord; for other types the stored value kind is left
            // to Registry.SetValue to infer.
            if (value is long)
                Microsoft.Win32.Registry.SetValue(Path, key, value, RegistryValueKind.QWord);
            else
                Microsoft.Win32.Registry.SetValue(Path, key, value);
        }

        public IEnumerable<KeyValuePair<string, string>> GetValuesAsStrings()
        {
            // OpenSubKey returns null when the key does not exist, so a missing path yields no
            // values; the key stays open until enumeration finishes or is
            // disposed.
            using (var rk = GetHive(_hive).OpenSubKey(StripHive(Path)))
            {
                if (rk == null) yield break;
                var names = rk.GetValueNames();
                foreach (var name in names)
                {
                    var value = rk.GetValue(name, string.Empty);
                    string valueString = ConvertValueToString(value);
                    yield return new KeyValuePair<string, string>(name, valueString);
                }
            }
        }

        /// <summary>
        /// Same lazy enumeration as GetValuesAsStrings, but yields the raw registry objects, such
        /// as byte or string arrays, without converting them.
        /// </summary>
        public IEnumerable<KeyValuePair<string, object>> GetValues()
        {
            using (var rk = GetHive(_hive).OpenSubKey(StripHive(Path)))
            {
                if (rk == null) yield break;
                var names = rk.GetValueNames();
                foreach (var name in names)
                {
                    yield return new KeyValuePair<string, object>(name, rk.GetValue(name));
                }
            }
        }

        public IEnumerable<IHierarchicalPersistedData> GetChildren()
        {
            using (var rk = GetHive(_hive).OpenSubKey(StripHive(Path)))
            {
                if (rk == null) yield break;
                var subKeys = rk.GetSubKeyNames();
                foreach (var subKeyName in subKeys)
                {
                    // Path.Combine appends the subkey name with the platform separator, so the
                    // child keeps the full hive-prefixed path and passes its own constructor
                    // check.
                    yield return new WindowsRegistry(System.IO.Path.Combine(Path, subKeyName));
                }
            }
        }
    }
}
