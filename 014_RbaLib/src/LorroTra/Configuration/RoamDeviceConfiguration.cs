/*
 * Holds a Roam device's configuration as JSON, with a configuration record type that adds nothing
 * to its generic base.
 */
using MsrLib.Util;
using MsrLib.Util.DeviceConfigurationElements;
using Newtonsoft.Json;

namespace LorroTra.Configuration
{
	[JsonObject(MemberSerialization.OptOut)]
	public class RoamConfigurationRecord : GenericConfigurationRecord
	{
	}

	[JsonObject(MemberSerialization.OptOut)]
	public class RoamDeviceConfiguration : DeviceConfiguration
	{
		public override IConfigurationRecord Configs { get; set; }

		public static RoamDeviceConfiguration Deserialize(string json)
		{
			// Produces a typed configuration from a JSON string through Newtonsoft.Json.
			return JsonConvert.DeserializeObject<RoamDeviceConfiguration>(json);
		}
	}
}
