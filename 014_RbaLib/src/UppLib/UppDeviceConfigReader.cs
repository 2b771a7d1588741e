/*
 * Reads and writes a UPP device's configuration, files and checksums for the generic
 * configuration-reader base. The device's CRC manifest is fetched on first use and kept for the
 * reader's lifetime, and both file listing and checksum lookup use it. Configuration values are
 * named by their configuration id, and variables by a six-digit padded number. GetConfigs later
 * parses those names back to refresh the values. Unit data and health status are requested raw and
 * stored as printable strings.
 */
using System.Collections.Generic;
using MsrLib.Util;
using MsrLib.Util.DeviceConfigurationElements;
using RbaLib;
using static RbaLib.RbaUtil;
using RbaLib.Upp;
using RbaLib.Upp.Messages;
using RbaLib.Upp.Utilities;
using RbaLib.Utilities;
using File = MsrLib.Util.DeviceConfigurationElements.File;

namespace UppLib
{
	internal class UppDeviceConfigReader : DeviceConfigReader<UppDeviceConfiguration>
	{
		private readonly UppMsrDevice _uppDevice;
		
		private List<UppManifestEntry> _manifest;

		public UppDeviceConfigReader(UppMsrDevice uppDevice)
			: base(uppDevice)
		{
			_uppDevice = uppDevice;
		}

		protected override string FixFileName(string fileName)
		{
			if (string.IsNullOrEmpty(fileName)) return fileName;
			// Names without a leading slash become device paths, for example "abc.dat" becomes
			// "/HOST/abc.dat". Null, empty and absolute names pass through unchanged.
			if (fileName[0] != '/')
			{
				fileName = "/HOST/" + fileName;
			}
			return fileName;
		}

		protected override void FillFiles(UppDeviceConfiguration config)
		{
			// The manifest is read only once per reader; GetFileChecksum fills or reuses the same
			// cache.
			_manifest = _manifest ?? _uppDevice.ReadCrcManifest();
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

		public static List<int> GetDefaultVariableIds(UppCompatibilityChecker compatibility)
		{
			var list = new List<int>
			{
				251,
				252,
				253,
				254,
				255,
				256,
				257,
				258,
				259,
				409,
				450,
				451,
				452,
				453,
				454,
				455,
				456,
				457,
				458,
				459,
				470,
				471,
				472,
				473,
				474,
				475,
				476,
				477,
				478,
				479,
				600,
				601,
				800,
				801,
				810,
				901
			};

			// 461 is added only when the device reports SupportsEsspId, so the list length depends
			// on the device.
			if (compatibility.SupportsEsspId)
				list.Add(461);

			return list;
		}

		protected override void FillConfigs(UppDeviceConfiguration deviceConfig)
		{
			ConfigurationReadResponse deviceConfigurationValues = _uppDevice.ConfigurationManager.GetDeviceConfigurationValues();
			foreach (ConfigurationId configurationId in deviceConfigurationValues.Ids)
			{
				deviceConfig.UppConfigs.Configurations.Add(new MsrLib.Util.DeviceConfigurationElements.Configuration
				{
					Name = configurationId.ToString(), 
					Value = deviceConfigurationValues[configurationId]
				});
			}

			foreach (var id in GetDefaultVariableIds(_uppDevice.Compatibility))
			{
				deviceConfig.UppConfigs.Variables.Add(new UppVariableRecord
				{
					Name = id.ToString().PadLeft(6,'0'),
					Value = GetVariable(id)
				});
			}

			FillDeviceSpecificData(deviceConfig);
		}

		private void FillDeviceSpecificData(UppDeviceConfiguration deviceConfig)
		{
			// The filter accepts any reply. A null reply leaves that field unset rather than
			// clearing it.
			byte[] unitData = _uppDevice.CommManager.SendAndReceiveRaw(UnitDataRequest.Serialize(_uppDevice.ConfigurationManager.DeviceEncoding), _ => true, 7000);
			byte[] healthStatus = _uppDevice.CommManager.SendAndReceiveRaw(HealthStatusRequest.Serialize(_uppDevice.ConfigurationManager.DeviceEncoding, HealthStatusRequest.RequestType.Retrieve), _ => true, 7000);

			if (unitData != null)
				deviceConfig.UppConfigs.UnitData = PrintableString2.CreatePrintableString(unitData, 0, unitData.Length);
			if (healthStatus != null)
				deviceConfig.UppConfigs.HealthData = PrintableString2.CreatePrintableString(healthStatus, 0, healthStatus.Length);		
		}

		protected override string GetConfig(string setting)
		{
			// The setting must split into exactly two integers on ',', '-' or '_', for example
			// "4-5" gives group 4, id 5. Any other shape returns null.
			var split = setting.Split(',', '-', '_');
			if (split.Length != 2) return null;
			if (int.TryParse(split[0], out var groupNumber) && int.TryParse(split[1], out var id))
			{
				return _uppDevice.ConfigurationManager.GetConfigurationValue(new ConfigurationId(groupNumber, id));
			}

			return null;
		}

		protected string GetVariable(int variable)
		{
			return _uppDevice.ConfigurationManager.GetVariable(variable).Value;
		}

		protected override void GetConfigs(UppDeviceConfiguration deviceConfig)
		{
			// Values are refreshed for entries the configuration already lists; nothing is added
			// or removed.
			foreach (var config in deviceConfig.UppConfigs.Configurations)
			{
				config.Value = GetConfig(config.Name);
			}
			foreach (UppVariableRecord config in deviceConfig.UppConfigs.Variables)
			{
				if (int.TryParse(config.Name, out int id))
				{
					config.Value = GetVariable(id);
				}
				else
				{
					// Non-numeric names are not sent to the device and get this marker as their
					// value.
					config.Value = "Invalid Id";
				}
			}

			FillDeviceSpecificData(deviceConfig);
		}


		protected override byte[] GetFileBytesWithChecksum(string file, out string checksum)
		{
			var fileData = _uppDevice.ReadFile(file, out checksum);
			// If the file's bytes cannot be read, the checksum still comes from the manifest or a
			// device search.
			if (fileData == null) checksum = GetFileChecksum(file);
			return fileData;
		}

		protected override string GetFileChecksum(string file)
		{
			_manifest = _manifest ?? _uppDevice.ReadCrcManifest();
			// Matching ignores case. A manifest entry is used only if it has a non-empty CRC;
			// otherwise the device is asked to search by upper-cased name with CRC32.
			UppManifestEntry manifestEntry = _manifest.Find(f => f.FileName.Equals(file, System.StringComparison.OrdinalIgnoreCase));
			if (manifestEntry != null && !string.IsNullOrEmpty(manifestEntry.Crc))
				return manifestEntry.Crc;

			FindFileResponse findFileResponse = _uppDevice.CommManager.SendAndReceive<FindFileResponse>(
				FindFileRequest.Serialize(_uppDevice.ConfigurationManager.DeviceEncoding, file.ToUpperInvariant(),
					FindFileRequest.HashAlgorithm.Crc32), FindFileResponse.Filter, FindFileResponse.Parse);
			// The hash is upper-cased and left-padded to eight characters, for example "1a2b3"
			// becomes "0001A2B3". A file that is not found gives an empty string.
			return findFileResponse.Found ? findFileResponse.FileHash.ToUpper().PadLeft(8, '0') : string.Empty;
		}

		protected override void WriteFile(byte[] bytes, string path)
		{
			_uppDevice.SendFileToDevice(path, bytes, false, 0, false);
		}
	}
}
