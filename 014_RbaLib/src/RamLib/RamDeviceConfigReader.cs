/*
 * Supplies a RAM device's settings, identity data and host files to the DeviceConfigReader base by
 * overriding its hooks, each of which forwards to the RamMsrDevice passed in. FillConfigs builds
 * the configuration list from the device's own key/value settings, while GetConfigs keeps an
 * existing list and refreshes each value by name. Both then query version, capability and
 * configuration-report data.
 */
namespace RamLib
{
	using System.Collections.Generic;
	using System.Text;

	using MsrLib.Util.DeviceConfigurationElements;

	using RbaLib.Ram;
	using RbaLib.Utilities;

	using static RamLib.RamMsrDevice;
	using static RamLib.RamMsrDevice.StandardRamCommands;

	internal class RamDeviceConfigReader : DeviceConfigReader<RamDeviceConfiguration>
	{
		private readonly RamMsrDevice _ramDevice;

		public RamDeviceConfigReader(RamMsrDevice ramDevice) : base(ramDevice)
		{
			_ramDevice = ramDevice;
		}

		/// <summary>
		/// Relative names are rooted in /HOST/, so "keys.xml" becomes "/HOST/keys.xml". Null or
		/// empty names are returned unchanged, which also keeps fileName[0] from throwing.
		/// </summary>
		protected override string FixFileName(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
			{
				return fileName;
			}

			if (fileName[0] != '/')
			{
				fileName = "/HOST/" + fileName;
			}

			return fileName;
		}

		protected override void FillConfigs(RamDeviceConfiguration deviceConfig)
		{
			foreach (KeyValuePair<string, string> kvp in _ramDevice.Configuration)
			{
				deviceConfig.RamConfigs.Configurations.Add(new MsrLib.Util.DeviceConfigurationElements.Configuration
				{
					Name = kvp.Key,
					Value = kvp.Value
				});
			}

			FillDeviceSpecificData(deviceConfig);
		}

		private void FillDeviceSpecificData(RamDeviceConfiguration deviceConfig)
		{
			IRamResponse reply = _ramDevice.SendMessageWaitReply(
				new ReadVersionCommand());

			deviceConfig.RamConfigs.VersionData = Encoding.ASCII.GetString(reply.Data);

			reply = _ramDevice.SendMessageWaitReply(
				new ReadCapabilitiesCommand());

			deviceConfig.RamConfigs.CapabilityData = MsrLib.HexUtil.HexFromBytes(reply.Data);

			FillKeyData(deviceConfig);
		}


		private void FillKeyData(RamDeviceConfiguration deviceConfig)
		{
			if (_ramDevice._compatability.SupportsDirectConfigReport)
			{
				IRamResponse reply = _ramDevice.SendMessageWaitReply(
					new ReturnConfigurationReportCommand());

				// The first two reply bytes are skipped, so the report text starts at offset 2. A
				// reply shorter than two bytes makes GetString throw.
				deviceConfig.RamConfigs.ConfigReport = Encoding.ASCII.GetString(reply.Data, 2, reply.Data.Length - 2);
			}
			else
			{
				// Without direct support, the device is asked to produce the report, which is then
				// read from CONFMSG.BIN. On a failed reply, ConfigReport keeps its previous value.
				IRamResponse reply = _ramDevice.SendMessageWaitReply(
					new SendConfigurationReportCommand());

				if (reply.IsSuccess)
				{
					byte[] file = _ramDevice.ReadFile("CONFMSG.BIN");

					deviceConfig.RamConfigs.ConfigReport = Encoding.ASCII.GetString(file);
				}
			}
		}

		protected override void FillFiles(RamDeviceConfiguration config)
		{
			foreach (var f in _ramDevice.ListFiles("/HOST/"))
			{
				// Name removes every "/HOST/" occurrence, so "/HOST/a.bin" gives "a.bin", while
				// ArchiveFile keeps the full device path.
				config.Files.Add(
					new File
					{
						Name = f.Replace("/HOST/", string.Empty),
						ArchiveFile = f,
						Type = File.InfoType.FileAndChecksum
					});
			}
		}

		protected override string GetConfig(string setting)
		{
			return _ramDevice.ReadConfig(setting);
		}

		protected override void GetConfigs(RamDeviceConfiguration deviceConfig)
		{
			foreach (var c in deviceConfig.RamConfigs.Configurations)
			{
				c.Value = GetConfig(c.Name);
			}

			FillDeviceSpecificData(deviceConfig);
		}

		protected override byte[] GetFileBytesWithChecksum(string file, out string checksum)
		{
			return _ramDevice.OpenFileWithHash(file, out checksum, HashType.Crc32);
		}

		protected override string GetFileChecksum(string file)
		{
			string checksum;
			// Only the CRC32 checksum is kept; the file bytes returned by the call are discarded.
			_ramDevice.OpenFileWithHash(file, out checksum, HashType.Crc32);

			return checksum;
		}

		protected override void WriteFile(byte[] bytes, string path)
		{
			_ramDevice.WriteFile(path, bytes, true);
		}
	}
}
