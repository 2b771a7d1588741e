/*
 * Defines the UPP device configuration, serialized under the JSON key "UPP", and the name, value
 * and expected-value record used for UPP variables.
 */
using MsrLib.Util;
using MsrLib.Util.DeviceConfigurationElements;
using Newtonsoft.Json;

namespace UppLib
{
	[JsonObject(MemberSerialization.OptOut)]
	public class UppDeviceConfiguration : DeviceConfiguration
	{
		public UppDeviceConfiguration() : base()
		{
			// Starting with a UPP record lets UppConfigs cast successfully on a fresh instance.
			Configs = new UppConfigurationRecord();
		}

		/// <summary>
		/// Ignored in JSON because it only views Configs, which is serialized itself.
		/// </summary>
		[JsonIgnore]
		public UppConfigurationRecord UppConfigs => Configs as UppConfigurationRecord;

		[JsonProperty("UPP")]
		public override IConfigurationRecord Configs { get; set; }

		public override void RemoveUnchanged()
		{
			base.RemoveUnchanged();
			// Values are compared after trimming, with null treated as empty, so " 5" matches "5".
			UppConfigs.Configurations.RemoveAll(c => (c.Value ?? string.Empty).Trim() == (c.Expected ?? string.Empty).Trim());
		}

		public static UppDeviceConfiguration Deserialize(string json)
		{
			return JsonConvert.DeserializeObject<UppDeviceConfiguration>(json);
		}
	}

	[JsonObject(MemberSerialization.OptOut)]
	public class UppVariableRecord
	{
		public string Name;

		public string Value;

		public string Expected;
	}
}
