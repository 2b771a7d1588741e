using System.Collections.Generic;
using MsrLib.Util;
using Newtonsoft.Json;

namespace UppLib
{
	/// <summary>
	/// The settings part of a UPP terminal's configuration snapshot: configuration ids, the
	/// terminal variables, and the unit and health data the terminal reports.
	/// </summary>
	[JsonObject(MemberSerialization.OptOut)]
	public class UppConfigurationRecord : GenericConfigurationRecord
	{
		public List<UppVariableRecord> Variables = new List<UppVariableRecord>();

		public string UnitData;

		public string HealthData;
	}
}
