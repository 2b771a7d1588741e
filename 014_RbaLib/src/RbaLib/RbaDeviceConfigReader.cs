using System.Collections.Generic;
using MsrLib.Rba;
using RbaLib.Upp.Utilities;
using RbaLib.Utilities;
using File = MsrLib.Util.DeviceConfigurationElements.File;

namespace RbaLib
{
	/// <summary>
	/// Reads an RBA terminal's configuration: the files of its CRC manifest, configuration parameters
	/// through "61.", file contents through "65." and checksums through "46.".
	/// </summary>
	internal class RbaDeviceConfigReader : DeviceConfigReader<RbaDeviceConfiguration>
	{
		private readonly RbaMsrDevice _rbaDevice;

		private List<UppManifestEntry> _manifest;

		public RbaDeviceConfigReader(RbaMsrDevice rbaDevice)
			: base(rbaDevice)
		{
			_rbaDevice = rbaDevice;
		}

		protected override string FixFileName(string fileName)
		{
			if (string.IsNullOrEmpty(fileName)) return fileName;
			if (fileName[0] != '/')
			{
				fileName = "/HOST/" + fileName;
			}
			return fileName;
		}

		protected override void FillFiles(RbaDeviceConfiguration config)
		{
			_manifest = _manifest ?? _rbaDevice.ReadCrcManifest();
			if (_manifest == null) return;
			foreach (var line in _manifest)
			{
				config.Files.Add(new File
				{
					Name = line.FileName.Replace("/HOST/", string.Empty),
					ArchiveFile = line.FileName,
					Type = File.InfoType.FileAndChecksum
				});
			}
		}

		protected override void FillConfigs(RbaDeviceConfiguration deviceConfig)
		{
		}

		protected override void GetConfigs(RbaDeviceConfiguration deviceConfig)
		{
			foreach (var config in deviceConfig.RbaConfigs.Configurations)
			{
				config.Value = GetConfig(config.Name);
			}
		}

		protected override string GetConfig(string setting)
		{
			var split = setting.Split(',', '-', '_');
			if (split.Length != 2) return null;
			string[] values = _rbaDevice.GetConfigSettings(new[] { new RbaMsrDevice.RbaConfigParam(split[0], split[1]) }, RbaMsrDevice.DefaultTimeout, false);
			return values.Length == 1 ? values[0] : null;
		}

		protected override byte[] GetFileBytesWithChecksum(string file, out string checksum)
		{
			var fileData = _rbaDevice.ReadFile(file, out checksum);
			if (fileData == null) checksum = GetFileChecksum(file);
			return fileData;
		}

		protected override string GetFileChecksum(string file)
		{
			_manifest = _manifest ?? _rbaDevice.ReadCrcManifest();
			UppManifestEntry manifestEntry = _manifest?.Find(f => f.FileName.Equals(file, System.StringComparison.OrdinalIgnoreCase));
			if (manifestEntry != null && !string.IsNullOrEmpty(manifestEntry.Crc))
				return manifestEntry.Crc;

			FindFileResult result = _rbaDevice.IoctlFindFile(new FindFileRequest(file.ToUpperInvariant(), "CRC32"));
			return result != null && !string.IsNullOrEmpty(result.HashValue) ? result.HashValue.ToUpper().PadLeft(8, '0') : string.Empty;
		}

		protected override void WriteFile(byte[] bytes, string path)
		{
			_rbaDevice.WriteFile(path, bytes);
		}
	}
}
