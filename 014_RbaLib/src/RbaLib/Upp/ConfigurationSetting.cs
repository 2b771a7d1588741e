/*
 * Pairs a ConfigurationId with its string value and compares settings by both, so two settings are
 * equal only when the id and the value match. Only Id and ConfigValue are written to JSON.
 */
namespace RbaLib.Upp
{
	using System;
	using System.Collections.Generic;
	using Newtonsoft.Json;
	
	[JsonObject(MemberSerialization.OptIn)]
	internal class ConfigurationSetting : IEquatable<ConfigurationSetting>
	{
		[JsonProperty]
		public ConfigurationId Id { get; }

		[JsonProperty]
		public string ConfigValue { get; }

		public ConfigurationSetting (ConfigurationId id, string configValue)
		{
			// The cast to object makes this a plain reference check that bypasses
			// ConfigurationId's overloaded == operator.
			if ((object)id == null)
			{
				throw new ArgumentNullException("id");
			}
			
			Id = id;
			// A null value is stored as an empty string, so a setting built with null equals one
			// built with empty text.
			ConfigValue = configValue ?? String.Empty;
		}
		
		public override bool Equals( object obj )
		{
			return Equals(obj as ConfigurationSetting);
		}

		public bool Equals( ConfigurationSetting other )
		{
			// The other != null test goes through the overloaded operator, which settles null
			// without calling back into this method.
			return other != null &&
			       EqualityComparer<ConfigurationId>.Default.Equals(Id, other.Id) &&
			       ConfigValue == other.ConfigValue;
		}

		public override int GetHashCode()
		{
			var hashCode = -344988132;
			// Equal ids and equal values give equal hashes here, so settings that match under
			// Equals always hash the same.
			hashCode = hashCode * -1521134295 + EqualityComparer<ConfigurationId>.Default.GetHashCode(Id);
			hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ConfigValue);
			return hashCode;
		}

		public static bool operator==( ConfigurationSetting left, ConfigurationSetting right )
		{
			return EqualityComparer<ConfigurationSetting>.Default.Equals(left, right);
		}

		public static bool operator!=( ConfigurationSetting left, ConfigurationSetting right )
		{
			return !(left == right);
		}
	}
}
