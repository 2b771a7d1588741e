using System.Collections.Generic;
using System.Text;
using MsrLib.Util.DeviceConfigurationElements;
using Newtonsoft.Json;

namespace MsrLib.Util
{
	/// <summary>
	/// A snapshot of a terminal's configuration: who the device is, its files with checksums and
	/// its settings (Configs, one record type per driver). It is the manifest.json of a
	/// configuration package, and when filled with expected values it is the request of a check
	/// (IMsrDeviceInstance.CheckDeviceConfiguration).
	/// </summary>
	[JsonObject(MemberSerialization.OptOut)]
	public class DeviceConfiguration
	{
		public string PoiDeviceIdentifier;

		public string LibraryVersion;

		public DeviceDetails DeviceDetails = new DeviceDetails();

		public List<File> Files = new List<File>();

		public virtual IConfigurationRecord Configs { get; set; }

		/// <summary>
		/// Drops the files whose checksum equals the expected one (ignoring surrounding
		/// whitespace, null counting as empty), so only the differences stay.
		/// </summary>
		public virtual void RemoveUnchanged()
		{
			Files.RemoveAll(f => (f.Checksum ?? string.Empty).Trim() == (f.ExpectedChecksum ?? string.Empty).Trim());
		}

		/// <summary>
		/// The snapshot as UTF-8 JSON.
		/// </summary>
		public byte[] GetBytes()
		{
			return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this, Formatting.Indented));
		}
	}
}
