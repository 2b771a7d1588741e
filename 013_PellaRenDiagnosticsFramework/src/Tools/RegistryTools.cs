/*
 * Reads one registry value as a string, logs when the key or the value is missing, and returns an
 * empty string instead of null.
 */
using Microsoft.Win32;
using System;
using System.Text;

namespace PellaRen.Diagnostics.Framework.Tools
{
    public static class RegistryTools
    {
        public static string GetValue(string regKey, string regVal, StringBuilder message)
        {
            var rawValue = Registry.GetValue($@"{regKey}", regVal, string.Empty);
            if (rawValue == null)
            {
                message.AppendLine($"{DateTime.UtcNow}: Key does not exist [{regKey}]");
            }
            // Surrounding quotes are removed, so a quoted ImagePath such as "C:\App.exe" yields
            // the bare path.
            string value = (rawValue ?? string.Empty).ToString().Trim('"');

            if (value.Equals(string.Empty))
            {
                message.AppendLine($"{DateTime.UtcNow}: Value is empty [{regKey}:ImagePath]");
            }

            return value;
        }
    }
}
