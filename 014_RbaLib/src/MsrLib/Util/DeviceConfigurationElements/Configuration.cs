using Newtonsoft.Json;

namespace MsrLib.Util.DeviceConfigurationElements
{
	/// <summary>
	/// One setting of the device, with the value it should have.
	/// </summary>
	[JsonObject(MemberSerialization.OptOut)]
	public class Configuration
	{
		public string Name;

		public string Value;

		public string Expected;
	}
}
