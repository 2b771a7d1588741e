using MsrLib.Util;
using Newtonsoft.Json;

namespace RbaLib
{
	/// <summary>
	/// The configuration snapshot of an RBA terminal: files with checksums, and configuration
	/// parameters named "group_index" under "RBA".
	/// </summary>
	[JsonObject(MemberSerialization.OptOut)]
	public class RbaDeviceConfiguration : DeviceConfiguration
	{
		public RbaDeviceConfiguration() : base()
		{
			Configs = new GenericConfigurationRecord();
		}

		[JsonIgnore]
		public GenericConfigurationRecord RbaConfigs => Configs as GenericConfigurationRecord;

		[JsonProperty("RBA")]
		public override IConfigurationRecord Configs { get; set; }

		public override void RemoveUnchanged()
		{
			base.RemoveUnchanged();
			RbaConfigs.Configurations.RemoveAll(c => (c.Value ?? string.Empty).Trim() == (c.Expected ?? string.Empty).Trim());
		}

		public static RbaDeviceConfiguration Deserialize(string json)
		{
			return JsonConvert.DeserializeObject<RbaDeviceConfiguration>(json);
		}
	}
}
