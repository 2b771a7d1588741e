using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MsrLib.Util.DeviceConfigurationElements
{
	/// <summary>
	/// A file on the device: its checksum, the checksum it should have, and, when its contents
	/// were asked for (Type FileAndChecksum), the name it has in the package.
	/// </summary>
	[JsonObject(MemberSerialization.OptOut)]
	public class File
	{
		public enum InfoType
		{
			Checksum,
			FileAndChecksum,
			// A file sent as it is, with no checksum to compare.
			Binary,
		}

		public string Name;

		public string ArchiveFile;

		[JsonConverter(typeof(StringEnumConverter))]
		public InfoType? Type;

		public string Checksum;

		public string ExpectedChecksum;
	}
}
