using System;
using System.Globalization;
using System.Linq;

namespace WelsaLor.Utilities
{
	/// <summary>
	/// Basic handler for appSettings section
	/// </summary>
	public class ConfigurationManagerEx
	{
		/// <summary>
		/// Utility function to get a configuration setting with a default value
		/// setting is not found or invalid
		/// </summary>
		public static T GetEnumSetting<T>(string index, T defaultValue) where T : struct, Enum
		{
			string str = System.Configuration.ConfigurationManager.AppSettings[index];
			// IsDefined also requires the exact name, so numeric strings and names in another case
			// fall back to the default.
			if (Enum.TryParse<T>(str, true, out var val)
				&& Enum.IsDefined(typeof(T), str))
			{
				return val;
			}
			return defaultValue;
		}

		/// <summary>
		/// Return a configuration setting string
		/// </summary>
		public static string GetStringSetting(string index, string defValue = "")
		{
			return System.Configuration.ConfigurationManager.AppSettings[index] ?? defValue;
		}

		/// <summary>
		/// Return a configuration setting boolean. "true" ignoring case is true otherwise it is false
		/// </summary>
		/// <returns></returns>
		public static bool GetBooleanSetting(string index, bool defaultValue)
		{
			return GetStringSetting(index, defaultValue?"true":"false").Equals("true", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Grab a configuration setting as an int. defValue if setting is not found or invalid
		/// </summary>
		public static int GetIntSetting(string index, int defValue=0)
		{
			int retVal;
            if (!int.TryParse(GetStringSetting(index), out retVal))
				return defValue;

			return retVal;
		}

        /// <summary>
		/// Grab a configuration setting as an short. defValue if setting is not found or invalid
		/// </summary>
		public static short GetShortSetting(string index, short defValue = 0)
        {
            short retVal;
            if (!short.TryParse(GetStringSetting(index), out retVal))
                return defValue;

			return retVal;
		}

		/// <summary>
		/// Grab a configuration setting as an decimal. defValue if setting is not found or invalid
		/// </summary>
		public static decimal GetDecimalSetting(string index, decimal defValue = 0.0m)
        {
            decimal retVal;
            // Parsed with the invariant culture and any number style, so "1,234.5" reads the same
            // on every machine.
            if (!decimal.TryParse(GetStringSetting(index), NumberStyles.Any, CultureInfo.InvariantCulture, out retVal))
                return defValue;

			return retVal;
		}

        
	}
}
