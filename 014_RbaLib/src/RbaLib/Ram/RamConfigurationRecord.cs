using MsrLib.Util;
using Newtonsoft.Json;

namespace RbaLib.Ram
{
	/// <summary>
	/// The settings part of a RAM terminal's configuration snapshot: the configuration values,
	/// and the version, capability and configuration-report data the terminal returns.
	/// </summary>
	[JsonObject(MemberSerialization.OptOut)]
	public class RamConfigurationRecord : GenericConfigurationRecord
	{
		public string VersionData;

		public string CapabilityData;

		public string ConfigReport;
	}
}
