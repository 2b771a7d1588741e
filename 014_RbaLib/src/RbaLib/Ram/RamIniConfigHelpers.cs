using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MsrLib;
using MsrLib.Logging;
using RbaLib.Utilities;

namespace RbaLib.Ram
{
    /// <summary>
    /// Loads the terminal's INI configuration files (RAMCONFIG.INI, EMV.INI, BINLIST.INI) into their
    /// IRamIniFile objects, writes changed files back to the terminal and applies them. Beside each
    /// file the terminal keeps the MD5 of the content last applied ("&lt;file&gt;.MD5"), so an
    /// unchanged file is only read, not applied again, unless the caller forces it.
    /// </summary>
    internal static class RamIniConfigHelpers
    {
        private const string HASH_SUFFIX = ".MD5";

        /// <summary>
        /// Reads the file from the terminal into config. The settings are sent to the terminal when
        /// force is set or the file differs from the one last applied. False when the file is
        /// missing or does not parse.
        /// </summary>
        public static bool LoadConfigFile(IRamConfigurationManager device, string filename, IRamIniFile config, bool force)
        {
            byte[] hash;
            using (TextReader reader = device.OpenConfigFile(filename, out hash))
            {
                if (reader == null)
                {
                    device.Log(MsrLogLevel.Information, "Configuration file {0} not found on the device.", filename);
                    return false;
                }

                config.Load(reader);
            }

            if (config.LoadErrors.Count > 0)
            {
                LogLoadErrors(device, filename, config);
                return false;
            }

            byte[] appliedHash = device.ReadFile(filename + HASH_SUFFIX, MsrLogLevel.Debug1);
            if (force || appliedHash == null || hash == null || !appliedHash.SequenceEqual(hash))
            {
                device.Log(MsrLogLevel.Information, "Applying configuration file {0}.", filename);
                config.WriteToDevice(device);
                if (hash != null)
                    device.WriteFile(filename + HASH_SUFFIX, hash, true);
            }

            return true;
        }

        /// <summary>
        /// Writes config to the terminal as its INI text, applies it when writeToDevice is set and
        /// records the content's hash (the one given, or that of the text written) as applied.
        /// </summary>
        public static bool WriteConfigToDeviceAndUpdateHash(IRamConfigurationManager device, string filename, IRamIniFile config, byte[] hash, bool writeToDevice)
        {
            byte[] content = System.Text.Encoding.UTF8.GetBytes(string.Join("\r\n", config.FileLines()) + "\r\n");
            if (!device.WriteFile(filename, content, true))
            {
                device.Log(MsrLogLevel.Error, "Failed to write configuration file {0}.", filename);
                return false;
            }

            if (writeToDevice)
                config.WriteToDevice(device);

            return device.WriteFile(filename + HASH_SUFFIX, hash ?? Hash.GetMd5Bytes(content), true);
        }

        /// <summary>
        /// Takes a new version of a configuration file (from an Ioctl): parses it into config (a new
        /// T when null), then writes and applies it. A file that does not parse changes nothing.
        /// </summary>
        public static bool UpdateRamIniFile<T>(IRamConfigurationManager device, string filename, byte[] data, T config) where T : class, IRamIniFile, new()
        {
            if (config == null)
                config = new T();

            using (var reader = new StreamReader(new MemoryStream(data)))
            {
                config.Load(reader);
            }

            if (config.LoadErrors.Count > 0)
            {
                LogLoadErrors(device, filename, config);
                config.LoadErrors.Clear();
                return false;
            }

            return WriteConfigToDeviceAndUpdateHash(device, filename, config, null, true);
        }

        /// <summary>
        /// "Section:Key" (or "Class:Section:Key") entries back to INI lines, one [Section] block per
        /// section in the order first seen; the section is the part before the last colon.
        /// </summary>
        public static string[] ConvertDictionaryToIniLines(IDictionary<string, string> values)
        {
            var sections = new List<KeyValuePair<string, List<string>>>();
            foreach (KeyValuePair<string, string> kvp in values)
            {
                int n = kvp.Key.LastIndexOf(':');
                string section = n < 0 ? string.Empty : kvp.Key.Substring(0, n);
                string key = kvp.Key.Substring(n + 1);

                int index = sections.FindIndex(s => s.Key == section);
                if (index < 0)
                {
                    sections.Add(new KeyValuePair<string, List<string>>(section, new List<string>()));
                    index = sections.Count - 1;
                }
                sections[index].Value.Add(key + "=" + kvp.Value);
            }

            var lines = new List<string>();
            foreach (var section in sections)
            {
                lines.Add("[" + section.Key + "]");
                lines.AddRange(section.Value);
            }
            return lines.ToArray();
        }

        private static void LogLoadErrors(IRamConfigurationManager device, string filename, IRamIniFile config)
        {
            foreach (string error in config.LoadErrors)
                device.Log(MsrLogLevel.Error, "{0}: {1}", filename, error);
        }
    }
}
