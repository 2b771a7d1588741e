using Newtonsoft.Json;

namespace MsrLib.Util.DeviceConfigurationElements
{
	/// <summary>
	/// Identity of the device a DeviceConfiguration was taken from.
	/// </summary>
	[JsonObject(MemberSerialization.OptOut)]
	public class DeviceDetails
	{
		public string Application;

		public string ModelNumber;

		public string SerialNumber;

		public string Version;

		public string Manufacturer;

		public string Connection;

		public string KifSerialNumber;
	}
}
