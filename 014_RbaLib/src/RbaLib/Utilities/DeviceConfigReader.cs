/*
 * Builds a device configuration of type T. Metadata comes from the driver's device properties, and
 * subclass hooks supply settings, file checksums and file bytes. The Fill hooks populate a fresh
 * T, while the overloads that take an existing T refresh it through GetConfigs and the checksum
 * pass. GetAndPackageFiles can also pack the changed files and a JSON manifest into an in-memory
 * zip. While it runs, _zippedFiles records the archive paths already written so each path is
 * stored once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using MsrLib;
using MsrLib.Logging;
using MsrLib.Util;
using MsrLib.Util.DeviceConfigurationElements;
using File = MsrLib.Util.DeviceConfigurationElements.File;

namespace RbaLib.Utilities
{
    /// <summary>
    /// The new() constraint lets the parameterless overloads create an empty configuration to fill.
    /// </summary>
    internal abstract class DeviceConfigReader<T> where T : DeviceConfiguration, new()
    {
        private readonly IMsrLogger _logger;

        protected MsrDeviceDriverBase _driver;
        protected abstract string GetFileChecksum(string file);
        protected abstract string GetConfig(string setting);
        protected abstract byte[] GetFileBytesWithChecksum(string file, out string checksum);
        protected abstract void WriteFile(byte[] bytes, string path);
        public const string MANIFEST_JSON_NAME = "manifest.json";

        /// <summary>
        /// Keys are lower-cased archive paths with leading slashes removed, and each value counts
        /// repeat attempts at that path. The dictionary is set only during GetAndPackageFiles, and
        /// AddFileToZip requires it.
        /// </summary>
        private Dictionary<string, int> _zippedFiles;

        protected abstract void FillFiles(T deviceConfig);
        protected abstract void FillConfigs(T deviceConfig);
        protected abstract void GetConfigs(T deviceConfig);
        
        public DeviceConfigReader(MsrDeviceDriverBase driver)
        {
            _driver = driver;
            // With no driver, _logger is null and the AddFileToZip warning is skipped.
            _logger = driver?.LogTarget;
        }

        protected virtual void FillDeviceMetadata(DeviceConfiguration deviceConfig)
        {
            // The identifier is the firmware type code and the app serial number joined by ':'.
            deviceConfig.PoiDeviceIdentifier = _driver.DeviceInstance.Properties.FirmwareTypeCode + ":" + _driver.DeviceInstance.Properties.AppSerialNumber; 

            // This is the version of the assembly that contains MsrDeviceDriverBase.
            deviceConfig.LibraryVersion = typeof(MsrDeviceDriverBase).Assembly.GetName().Version.ToString();
            deviceConfig.DeviceDetails.Application = _driver.DeviceInstance.Properties.Driver;
            deviceConfig.DeviceDetails.ModelNumber = _driver.DeviceInstance.Properties.AppProduct;
            deviceConfig.DeviceDetails.SerialNumber = _driver.DeviceInstance.Properties.AppSerialNumber;
            deviceConfig.DeviceDetails.Version = _driver.DeviceInstance.Properties.FirmwareVersion;
            deviceConfig.DeviceDetails.Manufacturer = _driver.DeviceInstance.Properties.AppManufacturer;
            // Connection/KIF Fields //
            deviceConfig.DeviceDetails.Connection = _driver.DeviceInstance.Properties.Transport.ToString();
            deviceConfig.DeviceDetails.KifSerialNumber = _driver.DeviceInstance.Properties.AppSerialNumber2;
        }

        public T GetDeviceMetadata(T deviceConfig)
        {
            FillDeviceMetadata(deviceConfig);
            return deviceConfig;
        }

        protected virtual string FixFileName(string fileName)
        {
            return fileName;
        }

        public T GetDeviceConfiguration()
        {
            var deviceConfig = new T();
            GetDeviceMetadata(deviceConfig);
            FillConfigs(deviceConfig);
            FillFiles(deviceConfig);
            // The in-memory variants package without calling RemoveUnchanged.
            deviceConfig.RemoveUnchanged();

            return deviceConfig;
        }

        public byte[] GetDeviceConfigurationInMemory()
        {
            var deviceConfig = new T();
            GetDeviceMetadata(deviceConfig);
            FillConfigs(deviceConfig);
            FillFiles(deviceConfig);

            return GetAndPackageFiles(deviceConfig);
        }

        public T GetDeviceConfiguration(T config)
        {
            GetDeviceMetadata(config);
            GetConfigs(config);
            // Only checksums are refreshed here; no file bytes are read or packaged.
            GetFilesAndChecksums(config);
            
            config.RemoveUnchanged();

            return config;
        }

        public byte[] GetDeviceConfigurationInMemory(T config)
        {
            GetDeviceMetadata(config);
            GetConfigs(config);
            // GetAndPackageFiles runs the checksum pass itself, so it is not repeated beforehand.
            return GetAndPackageFiles(config);
        }

        public byte[] GetAndPackageFiles(T config)
        {
            using (var mem = new MemoryStream())
            using (var zipFile = new ZipOutputStream(mem))
            {
                // A fresh dictionary per package limits duplicate detection to this one zip.
                _zippedFiles = new Dictionary<string, int>();
                GetFilesAndChecksums(config, zipFile);
                // The manifest is serialized after the file pass has updated each entry's Type,
                // ArchiveFile and Checksum, so it describes what went into the zip. It is then
                // written through WriteFile and added as the last entry.
                var data = config.GetBytes();
                WriteFile(data, MANIFEST_JSON_NAME);
                AddFileToZip(MANIFEST_JSON_NAME, data, zipFile);
                // Finish completes the archive while mem stays open, so ToArray can still return
                // the whole zip.
                zipFile.Finish();
                mem.Position = 0;
                _zippedFiles = null;
                return mem.ToArray();
            }
        }

        protected void GetFilesAndChecksums(T config)
        {
            foreach (var file in config.Files)
            {
                // ArchiveFile takes precedence over Name as the path to query, and FixFileName
                // lets a subclass adapt it.
                var filename = file.ArchiveFile ?? file.Name;
                filename = FixFileName(filename);

                string checksum = GetFileChecksum(filename);
                // An empty checksum is stored as null.
                if (string.IsNullOrEmpty(checksum))
                {
                    file.Checksum = null;
                }
                else
                {
                    file.Checksum = checksum;
                }
            }
        }

        protected void GetFilesAndChecksums(T manifest, ZipOutputStream zipFile)
        {
            foreach (var file in manifest.Files)
            {
                var filename = file.ArchiveFile ?? file.Name;
                filename = FixFileName(filename);

                // Bytes are fetched only for FileAndChecksum entries whose ExpectedChecksum is
                // missing or differs from Checksum. For example, "A1" against "A1" only refreshes
                // the checksum, while a null ExpectedChecksum triggers a fetch.
                if (file.Type == File.InfoType.FileAndChecksum &&
                    (file.ExpectedChecksum != file.Checksum || string.IsNullOrEmpty(file.ExpectedChecksum)))
                {
                    // Type is cleared for every entry taking this branch, including .ogz entries
                    // and empty reads.
                    file.Type = null;

                    // Don't provide ogz files
                    if (file.Name.EndsWith(".ogz", StringComparison.OrdinalIgnoreCase))
                        continue;

                    var fileBytes = GetFileBytesWithChecksum(filename, out var checksum);

                    // When nothing is read, ArchiveFile is cleared so the manifest does not point
                    // into the zip, but the returned checksum is still recorded.
                    if (fileBytes == null || fileBytes.Length == 0)
                    {
                        file.ArchiveFile = null;
                        file.Checksum = checksum;
                        continue;
                    }

                    file.ArchiveFile = filename;
                    file.Checksum = checksum;

                    AddFileToZip(file, fileBytes, zipFile);
                }
                else
                {
                    string checksum = GetFileChecksum(filename);
                    if (string.IsNullOrEmpty(checksum))
                    {
                        file.Checksum = null;
                    }
                    else
                    {
                        file.Checksum = checksum;
                    }
                }
            }
        }

        protected void AddFileToZip(string fileName, byte[] fileBytes, ZipOutputStream zipFile)
        {
            try
            {
                // "/cfg/A.dat" becomes "cfg/A.dat" with key "cfg/a.dat". A later "CFG/a.dat" only
                // bumps the counter, so the first bytes added win.
                fileName = fileName.TrimStart('/').TrimStart('\\');
                var key = fileName.ToLowerInvariant();
                if (_zippedFiles.ContainsKey(key))
                {
                    _zippedFiles[key]++;
                    return;
                }
                else
                {
                    _zippedFiles.Add(key, 0);
                }
                var zipEntry = new ZipEntry(fileName);
                zipFile.PutNextEntry(zipEntry);

                zipFile.Write(fileBytes, 0, fileBytes.Length);
                zipFile.CloseEntry();
            }
            catch (Exception ex)
            {
                // Any failure is logged as a warning and swallowed, so packaging continues with
                // the next file.
                _logger?.LogMessage(MsrLogLevel.Warning, "Error during AddFileToZip(): {0}", ex.Message);
            }
        }

        protected void AddFileToZip(File file, byte[] fileBytes, ZipOutputStream zipFile)
        {
            try
            {
                // The caller has just set ArchiveFile to the fixed name, so that name becomes the
                // entry path; duplicates are handled as in the string overload.
                var fileName = (file.ArchiveFile ?? file.Name).TrimStart('/').TrimStart('\\');
                var key = fileName.ToLowerInvariant();
                if (_zippedFiles.ContainsKey(key))
                {
                    _zippedFiles[key]++;
                    return;
                }
                else
                {
                    _zippedFiles.Add(key, 0);
                }
                var zipEntry = new ZipEntry(fileName);
                zipFile.PutNextEntry(zipEntry);

                zipFile.Write(fileBytes, 0, fileBytes.Length);
                zipFile.CloseEntry();
            }
            catch (Exception ex)
            {
                _logger?.LogMessage(MsrLogLevel.Warning, "Error during AddFileToZip(): {0}", ex.Message);
            }
        }
    }
}
