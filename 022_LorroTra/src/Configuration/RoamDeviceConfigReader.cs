/*
 * Adapts the generic device configuration reader to a Roam device by overriding its hooks: file
 * checksums and file bytes come from OpenFileWithHash, and writes go through the device's local
 * storage helper. Only files are reported; config values and config filling are left empty.
 */
using MsrLib;
using MsrLib.Util;
using MsrLib.Util.DeviceConfigurationElements;
using RbaLib.Utilities;
using File = MsrLib.Util.DeviceConfigurationElements.File;

namespace LorroTra.Configuration
{
    internal class RoamDeviceConfigReader : DeviceConfigReader<RoamDeviceConfiguration>
    {
        private readonly RoamMsrLibDevice _roamDevice;

        public RoamDeviceConfigReader(RoamMsrLibDevice roamDevice) : base(roamDevice)
        {
            _roamDevice = roamDevice;
        }

        protected override string GetFileChecksum(string fileName)
        {
            // OpenFileWithHash also returns the file bytes, which are dropped here so that only
            // the checksum is kept.
            _roamDevice.OpenFileWithHash(fileName, out var checksum);

            return checksum;
        }

        protected override string GetConfig(string setting)
        {
            // Every setting reads as an empty string, because this reader takes no settings from
            // the device.
            return string.Empty;
        }

        protected override byte[] GetFileBytesWithChecksum(string file, out string checksum)
        {
            return _roamDevice.OpenFileWithHash(file, out checksum);
        }

        protected override void WriteFile(byte[] bytes, string path)
        {
            // The helper takes the path first and the bytes second, the reverse of this method's
            // parameters.
            _roamDevice.LocalStorageHelperWriteFile(path, bytes);
        }

        protected override void FillFiles(RoamDeviceConfiguration deviceConfig)
        {
            // Each device file becomes one binary entry, and its device name serves as both its
            // name and its archive name.
            var fileNames = _roamDevice.ListFiles();

            foreach (var f in fileNames)
            {
                deviceConfig.Files.Add(new File { Name = f, ArchiveFile = f, Type = File.InfoType.Binary });
            }
        }

        protected override void FillConfigs(RoamDeviceConfiguration deviceConfig)
        {
        }

        protected override void GetConfigs(RoamDeviceConfiguration deviceConfig)
        {
            
        }
    }
}
