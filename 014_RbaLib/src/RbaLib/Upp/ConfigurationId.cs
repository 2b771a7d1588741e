/*
 * Identifies a configuration entry by a file id and an index, each held to 0 through 9999, and
 * gives it value equality. Two instances with the same pair compare equal, hash alike and can
 * serve as the same dictionary key. Only the two properties are written to JSON.
 */
namespace RbaLib.Upp
{
	using System;
	using System.Collections.Generic;
	using Newtonsoft.Json;
	
	[JsonObject(MemberSerialization.OptIn)]
	internal class ConfigurationId : IEquatable<ConfigurationId>
	{
		[JsonProperty]
		public int ConfigFileId { get; }

		[JsonProperty]
		public int ConfigIndex { get; }

		public ConfigurationId (int configFileId, int configIndex)
		{
			// Both ranges are checked before any assignment, and the 0 to 9999 bound is what lets
			// ToString fit each part into exactly four digits.
			if (configFileId > 9999 || configFileId < 0) {
				throw new ArgumentOutOfRangeException ("configFileId must be between 0 and 9999");
			}

			if (configIndex > 9999 || configIndex < 0) {
				throw new ArgumentOutOfRangeException ("configIndex must be between 0 and 9999");
			}

			ConfigFileId = configFileId;
			ConfigIndex = configIndex;
		}

		/// <summary>
		/// Formats the configuration id as CCCC_CCCC where CCCC are 0 padded characters for each part
		/// </summary>
		/// <returns>The formatted string</returns>
		public override string ToString()
		{
			// For example, ids 12 and 7 give "0012_0007". Because both parts stay below 10000, the
			// result is always nine characters long.
			return String.Format( "{0:D4}_{1:D4}", ConfigFileId, ConfigIndex );
		}

		public override bool Equals( object obj )
		{
			return Equals(obj as ConfigurationId);
		}

		public bool Equals( ConfigurationId other )
		{
			return other != null &&
			       ConfigFileId == other.ConfigFileId &&
			       ConfigIndex == other.ConfigIndex;
		}

		public override int GetHashCode()
		{
			var hashCode = 1766171401;
			hashCode = hashCode * -1521134295 + ConfigFileId.GetHashCode();
			hashCode = hashCode * -1521134295 + ConfigIndex.GetHashCode();
			return hashCode;
		}

		public static bool operator==( ConfigurationId left, ConfigurationId right )
		{
			// EqualityComparer.Default settles null operands itself (both null are equal, one null
			// is not) before calling Equals, so == on a null does not recurse.
			return EqualityComparer<ConfigurationId>.Default.Equals(left, right);
		}

		public static bool operator!=( ConfigurationId left, ConfigurationId right )
		{
			return !(left == right);
		}
	}
}
