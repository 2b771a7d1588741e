using MsrLib.Util;
using Newtonsoft.Json;

namespace RbaLib.Ram
{
	[JsonObject(MemberSerialization.OptOut)]
	public class RamDeviceConfiguration : DeviceConfiguration
	{
		public RamDeviceConfiguration() : base()
		{
			Configs = new RamConfigurationRecord();
		}

		/// <summary>
		/// A typed view of Configs; not serialized, Configs already writes the same object under
		/// "RAM".
		/// </summary>
		[JsonIgnore]
		public RamConfigurationRecord RamConfigs => Configs as RamConfigurationRecord;

		[JsonProperty("RAM")]
		public override IConfigurationRecord Configs { get; set; }

		public override void RemoveUnchanged()
		{
			base.RemoveUnchanged();
			// Settings whose value equals the expected value, ignoring surrounding whitespace and
			// treating null as empty, are dropped.
			RamConfigs.Configurations.RemoveAll(c => (c.Value ?? string.Empty).Trim() == (c.Expected ?? string.Empty).Trim());
		}

		public static RamDeviceConfiguration Deserialize(string json)
		{
			return JsonConvert.DeserializeObject<RamDeviceConfiguration>(json);
		}
	}
}
