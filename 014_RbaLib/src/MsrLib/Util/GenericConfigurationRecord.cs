using System.Collections.Generic;
using MsrLib.Util.DeviceConfigurationElements;
using Newtonsoft.Json;

namespace MsrLib.Util
{
	/// <summary>
	/// Settings as a plain list of name/value/expected entries.
	/// </summary>
	[JsonObject(MemberSerialization.OptOut)]
	public class GenericConfigurationRecord : IConfigurationRecord
	{
		public List<Configuration> Configurations = new List<Configuration>();
	}
}
