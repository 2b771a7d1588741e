/*
 * Keeps per-device package install records in the local machine registry, under a fixed PAL key
 * with one subkey per device and one per package below it. A write records the version, variant,
 * type, a UTC timestamp and an optional validated flag. A read turns a missing key into a "not
 * installed" record. Deletion works at three levels: the whole PAL tree, one device, or one
 * device's packages chosen by their Type value. Each public method that takes an identifier
 * refuses backslashes, because identifiers become path segments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Atlas.PalEngine;
using MsrLib;
using Microsoft.Win32;

namespace Atlas.MsrLibPal
{
    class RegistryPalAgentDb : IPalAgentDatabase
    {
        // now x64 platform only
        // registry location for 64-bit hives on Windows x64 OS
        // HKEY_LOCAL_MACHINE\SOFTWARE\Pellaren\Atlas\PAL\...
        //      |
        //      +-----> Where x64 programs store their registry information.
        //
        // data stored for devices are as follows:
        //
        //    (0..\SOFTWARE\Pellaren\Atlas\PAL)
        //    Devices
        //      |
        //      +-----> {device-id}               (ex: rba-22222722271)
        //                |
        //                +-----> {package-id}    (ex: message)
        //                          |
        //                          +-----> "Version"   REG_DWORD
        //                          +-----> "Updated"   REG_SZ 
        //                          +-----> "Variant"   REG_SZ
        //                          +-----> "Type"      REG_SZ
        //                          +-----> "Validated" REG_SZ      [ hardware validation info on initial ]

        private const string RegistryPath = @"SOFTWARE\Pellaren\Atlas\PAL";

        private const string DevicesSubkeyName = "Devices";

        /// <summary>
        /// Value names under each package key; OnPackageWritten and GetInstalledVersion use the
        /// same names, so a record written by one can be read back by the other.
        /// </summary>
        private const string VersionValueName = "Version";
        private const string UpdatedValueName = "Updated";
        private const string VariantValueName = "Variant";
        private const string TypeValueName    = "Type";
        private const string ValidatedValueName = "Validated";

        /// <summary>
        /// Every path in this class is opened relative to this root.
        /// </summary>
        private static RegistryKey OpenHKLM64()
        {
            return Registry.LocalMachine;
        }

        /**
         * Deletes the given subtree of the registry key if it exists; does nothing otherwise.
         * Path is relative to the key.
         */
        private static void DeleteSubKeyTreeIfExists(RegistryKey rk, string path)
        {
            try
            {
                // Removes the named key together with every key beneath it in one call.
                rk.DeleteSubKeyTree(path);
            }
            catch (ArgumentException)
            {
                // ignore if subtree doesn't exist
            }
        }

        private const int DATA_AGE_RESOLUTION    = 86400;       // day

        public void DeleteAllData()
        {
            using (RegistryKey rk = OpenHKLM64())
            {
                // Removes the PAL key itself, and with it every device and package record.
                DeleteSubKeyTreeIfExists(rk, RegistryPath);
            }
        }

        public void DeleteAllDeviceDataExcept(string deviceId, string type)
        {
            // A backslash would spread the identifier over several registry levels and point at a
            // different key, so it is refused before any path is built.
            if (deviceId.IndexOf('\\') >= 0)
                throw new ArgumentException("Device IDs must not contain a backslash character!", "deviceId");
            if (type.IndexOf('\\') >= 0)
                throw new ArgumentException("Types must not contain a backslash character!", "type");

            using (RegistryKey HKLM64 = OpenHKLM64())
            {
                string deviceKeyPath = GetDeviceKeyPath(deviceId);
                // Opened writable because package subkeys are deleted from it; a device with no
                // key has nothing to delete.
                using (RegistryKey deviceKey = HKLM64.OpenSubKey(deviceKeyPath, true))
                {
                    if (deviceKey == null)
                        return;

                    using (deviceKey)
                    {
                        List<string> packagesToDelete = new List<string>();
                        // The names come back as an array fixed at the time of the call, so the
                        // scan covers the packages present when it began.
                        foreach (string packageKeyName in deviceKey.GetSubKeyNames())
                        {
                            using (RegistryKey packageKey = deviceKey.OpenSubKey(packageKeyName, false))
                            {
                                string pkgType = (string)packageKey.GetValue(TypeValueName, null);
                                // Packages with a missing or empty Type, and packages of the given
                                // type, are kept. For type "message", packages typed "message" or
                                // untyped stay, while one typed "firmware" is deleted.
                                if (string.IsNullOrEmpty(pkgType) || pkgType.Equals(type))
                                    continue;
                            }
                            // Names are gathered first and deleted in a second pass, after each
                            // package key's handle has been closed.
                            packagesToDelete.Add(packageKeyName);
                        }
                        foreach (string packageKeyName in packagesToDelete)
                            DeleteSubKeyTreeIfExists(deviceKey, packageKeyName);
                    }
                }
            }
        }

        public void DeleteDeviceData(string deviceId, string type)
        {
            if (deviceId.IndexOf('\\') >= 0)
                throw new ArgumentException("Device IDs must not contain a backslash character!", "deviceId");
            if (type.IndexOf('\\') >= 0)
                throw new ArgumentException("Types must not contain a backslash character!", "type");

            using (RegistryKey HKLM64 = OpenHKLM64())
            {
                string deviceKeyPath = GetDeviceKeyPath(deviceId);
                using (RegistryKey deviceKey = HKLM64.OpenSubKey(deviceKeyPath, true))
                {
                    if (deviceKey == null)
                        return;

                    using (deviceKey)
                    {
                        List<string> packagesToDelete = new List<string>();
                        foreach (string packageKeyName in deviceKey.GetSubKeyNames())
                        {
                            using (RegistryKey packageKey = deviceKey.OpenSubKey(packageKeyName, false))
                            {
                                string pkgType = (string)packageKey.GetValue(TypeValueName, null);
                                // Only exact, case-sensitive matches of Type are deleted; a
                                // package with no Type never matches.
                                if (type.Equals(pkgType))
                                    packagesToDelete.Add(packageKeyName);
                            }
                        }
                        foreach (string packageKeyName in packagesToDelete)
                            DeleteSubKeyTreeIfExists(deviceKey, packageKeyName);
                    }
                }
            }
        }

        public void DeleteDeviceData(string deviceId)
        {
            if (deviceId.IndexOf('\\') >= 0)
                throw new ArgumentException("Device IDs must not contain a backslash character!", "deviceId");

            using (RegistryKey HKLM64 = OpenHKLM64())
            {
                string deviceKeyPath = GetDeviceKeyPath(deviceId);
                // Removes the device key along with all of its packages; a device with no key is
                // ignored.
                DeleteSubKeyTreeIfExists(HKLM64, deviceKeyPath);
            }
        }

        /**
         * Returns the fully-qualified path to the specified device's registry key.
         */
        private string GetDeviceKeyPath(string deviceId)
        {
            return GetDeviceKeyPath(deviceId, null);
        }

        /**
         * Returns the fully-qualified path to the specified package on the given device.
         */
        private string GetDeviceKeyPath(string deviceId, string packageId)
        {
            // For example, device "d1" and package "p" give
            // SOFTWARE\Pellaren\Atlas\PAL\Devices\d1\p\. The trailing backslash is part of every
            // path.
            StringBuilder path = new StringBuilder();
            path.Append(RegistryPath).Append('\\')
                .Append(DevicesSubkeyName).Append('\\')
                .Append(deviceId).Append('\\');
            // A null or empty packageId gives the path of the device key instead.
            if (!string.IsNullOrEmpty(packageId))
                path.Append(packageId).Append('\\');
            return path.ToString();
        }

        private void DeleteOldDeviceData(RegistryKey baseKey)
        {
        }

        public void DeleteOldData(DateTime cutoff)
        {
        }
        public PalPackageDbInfo GetInstalledVersion(string deviceId, string packageId)
        {
            if (deviceId.IndexOf('\\') >= 0)
                throw new ArgumentException("Device IDs must not contain a backslash character!", "deviceId");
            if (packageId.IndexOf('\\') >= 0)
                throw new ArgumentException("Device IDs must not contain a backslash character!", "packageId");

            using (RegistryKey HKLM64 = OpenHKLM64())
            {
                string packageKeyPath = GetDeviceKeyPath(deviceId, packageId);
                RegistryKey packageKey = HKLM64.OpenSubKey(packageKeyPath, false);
                // A missing package key is reported as version None with variant "not_installed"
                // and no type or validated flag, rather than as an error.
                if (packageKey == null)
                    return new PalPackageDbInfo(PalPackageVersion.None, "not_installed", null, null);

                using (packageKey)
                {
                    // A missing Version reads as 0; the int cast requires the stored value to be a
                    // DWORD.
                    int version = (int)(packageKey.GetValue(VersionValueName, 0));
                    string variant = (string)(packageKey.GetValue(VariantValueName, null));
                    object value = packageKey.GetValue(ValidatedValueName, null);
                    bool parsedValidated;
                    bool? validated = null;
                    // Validated is stored as text: "True" and "False" parse, while a missing or
                    // unparsable value leaves the flag null.
                    if (value != null && bool.TryParse(value.ToString(), out parsedValidated))
                        validated = parsedValidated;
                    string type = (string)(packageKey.GetValue(TypeValueName, null));

                    return new PalPackageDbInfo(new PalPackageVersion(version), variant, type, validated);
                }
            }
        }

        public void OnDeviceWiped(string deviceId)
        {
            if (deviceId.IndexOf('\\') >= 0)
                throw new ArgumentException("Device IDs must not contain a backslash character!", "deviceId");

            using (RegistryKey HKLM64 = OpenHKLM64())
            {
                string deviceKeyPath = GetDeviceKeyPath(deviceId);
                // Wiping drops every stored record for the device, exactly as
                // DeleteDeviceData(deviceId) does.
                DeleteSubKeyTreeIfExists(HKLM64, deviceKeyPath);
            }
        }

        public void OnPackageWritten(string deviceId, string packageId, PalPackageDbInfo dbinfo)
        {
            if (deviceId.IndexOf('\\') >= 0)
                throw new ArgumentException("Device IDs must not contain a backslash character!", "deviceId");
            if (packageId.IndexOf('\\') >= 0)
                throw new ArgumentException("Device IDs must not contain a backslash character!", "packageId");

            using (RegistryKey HKLM64 = OpenHKLM64())
            {
                string packageKeyPath = GetDeviceKeyPath(deviceId, packageId);
                // CreateSubKey creates any missing keys along the path or opens an existing
                // package key, so writing a package again overwrites its values in place.
                using (RegistryKey packageKey = HKLM64.CreateSubKey(packageKeyPath))
                {
                    string format = "o";
                    IFormatProvider formatProvider = CultureInfo.InvariantCulture;
                    DateTime now = DateTime.UtcNow;
                    // The round-trip "o" format in UTC with the invariant culture gives a sortable
                    // timestamp that does not depend on locale.
                    string updated = now.ToString(format, formatProvider);

                    // Stored as a DWORD so that GetInstalledVersion can cast it back to int.
                    packageKey.SetValue(VersionValueName, dbinfo.Version.IntValue, RegistryValueKind.DWord);
                    packageKey.SetValue(VariantValueName, dbinfo.Variant, RegistryValueKind.String);
                    packageKey.SetValue(UpdatedValueName, updated, RegistryValueKind.String);
                    packageKey.SetValue(TypeValueName, dbinfo.Type, RegistryValueKind.String);
                    // Validated is written only when known; if it is unknown, a value left by an
                    // earlier write stays as it was.
                    if (dbinfo.Validated.HasValue)
                        packageKey.SetValue(ValidatedValueName, dbinfo.Validated.Value.ToString(), RegistryValueKind.String);
                }
            }
        }
    }
}
