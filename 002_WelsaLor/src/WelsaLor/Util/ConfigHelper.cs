using System;

namespace WelsaLor.Util
{
	/// <summary>
	/// Simple utility class to provide some boilerplate configuration accessing code
	/// that typically goes along with reading values from a configuration file (when
	/// the following conditions are met):
	/// 1) Aside from intrinsic config providers (such as AppSettings) this class does not
	/// read a config file or system registry itself.  It takes an object implementing
	/// IConfigProvider and provides the various type conversion, error checking, and
	/// diagnostic logging operations that normally go along when fetching a value from
	/// a configuration file for a service.
	/// 2) There are no IO side-affects required by the caller as a result of fetching the
	/// a configuration setting (e.g. because there is a 1-to-1 correspondance between a
	/// configuration setting and fetching it, because the config provider does not need to
	/// be refreshed, or because the config provider does the refresh itself when
	/// IConfigProvider.GetSetting() is called).
	/// </summary>
	public class ConfigHelper
	{
        public IConfigProvider Provider { get { return p; } }

		public ConfigHelper(IConfigProvider p)
		{
			// The provider is required. Every instance getter reads it without a null check.
			if (p == null) { throw new ArgumentNullException("p"); }
			this.p = p;
		}

		public EnumType GetEnumSetting<EnumType>(string name, EnumType defaultValue)
		{
			return GetEnumSetting<EnumType>(p, name, defaultValue);
		}
		public static bool IsSettingDefined(IConfigProvider p, string name)
		{
			return IsValueDefined(p.GetSetting(name));
		}
		
		public T GetTypedSetting2<T>(string name, Converter<object, T> parseFunction)
		{
			return GetTypedSetting2<T>(p, name, parseFunction);
		}
		public T GetTypedSetting2<T>(string name, Converter<object, T> parseFunction, T defaultValue)
		{
			return GetTypedSetting2<T>(p, name, parseFunction, defaultValue);
		}
		public static T GetTypedSetting2<T>(IConfigProvider p, string name, Converter<object, T> parseFunction)
		{
			return GetTypedSetting2<T>(p, name, parseFunction, default(T));
		}
		public static T GetTypedSetting2<T>(IConfigProvider p, string name, Converter<object, T> parseFunction, T defaultValue)
		{
			try
			{
				object o = p.GetSetting(name);
				if (!IsValueDefined(o)) { return defaultValue; }
				// A value that already has type T is returned as it is, and the parse function
				// runs only on other types.
				if (o is T) { return (T)o; }
				return parseFunction(o);
			}
			catch (Exception ex)
			{
				// Parse failures and provider failures are both wrapped in
				// InvalidOperationException with the setting's name. They are not mapped to the
				// default.
				throw new InvalidOperationException(string.Format("Error parsing configuration setting '{0}'", name), ex);
			}
		}
		public T GetTypedSetting<T>(string name, Converter<string, T> parseFunction)
		{
			return GetTypedSetting<T>(p, name, parseFunction);
		}
		public T GetTypedSetting<T>(string name, Converter<string, T> parseFunction, T defaultValue)
		{
			return GetTypedSetting<T>(p, name, parseFunction, defaultValue);
		}
		public static T GetTypedSetting<T>(IConfigProvider p, string name, Converter<string, T> parseFunction)
		{
			return GetTypedSetting<T>(p, name, parseFunction, default(T));
		}
		public static T GetTypedSetting<T>(IConfigProvider p, string name, Converter<string, T> parseFunction, T defaultValue)
		{
			try
			{
				object o = p.GetSetting(name);
				if (!IsValueDefined(o)) { return defaultValue; }
				if (o is T) { return (T)o; }
				return parseFunction(o.ToString());
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(string.Format("Error parsing configuration setting '{0}'", name), ex);
			}
		}
        /// <summary>
        /// Converts a setting value of any type to an enum of type <typeparamref name="T"/>.
        /// </summary>
        /// <typeparam name="T">The enum type to which <paramref name="setting_value"/> is
        /// expected to refer.</typeparam>
        /// <param name="setting_value">The value that is potentially convertable to an enum
        /// of type <typeparamref name="T"/>.</param>
        /// <param name="name">The name of the setting, used in the message of any raised exception.</param>
        /// <param name="defaultValue">Returned if <paramref name="setting_value"/> is either null, or empty-string.</param>
        /// <returns>If <paramref name="setting_value"/> is of type T then that value will be returned.
        /// Otherwise if <paramref name="setting_value"/> is an Int32 it is converted to the enumeration
        /// constant with that numeric value; any other value is parsed (case-insensitively) by name.</returns>
        /// <exception cref="InvalidOperationException">if <paramref name="setting_value"/>
        /// cannot be converted to a value of type <typeparamref name="T"/>.</exception>
        public static T ConvertEnumSetting<T>(object setting_value, string name, T defaultValue)
		{
			try
			{
                object o = setting_value;

				if (!IsValueDefined(o)) { return defaultValue; }
				// Return the default value if Enum value empty
				if ("".Equals(o)) { return defaultValue; }
				if (o is T) { return (T)o; }
				// A boxed int becomes the enum constant with that number, even when no member has
				// that value.
				if (o is int) { return (T)Enum.ToObject(typeof(T), ((int)o)); }
				
				// Case-insensitve setting loading made possible
				return (T)Enum.Parse(typeof(T), o.ToString(), true);
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(
					string.Format("Error parsing configuration setting {0} = {1}", name, setting_value), ex);
			}
		}
		private static object DoGetSetting(IConfigProvider p, string name)
		{
			// Helper method which wraps a call to GetSetting, which handles errors
			// during the fetch process.
			try
			{
				return p.GetSetting(name);
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(
					string.Format("Error fetching configuration setting {0}", name), ex);
			}
		}
		public static EnumType GetEnumSetting<EnumType>(IConfigProvider p, string name, EnumType defaultValue)
		{
			return ConvertEnumSetting(DoGetSetting(p, name), name, defaultValue);

		}
		
		public int GetIntSetting(string name, int defaultValue)
		{
			return GetIntSetting(p, name, defaultValue);
		}
		[Obsolete("Pass a default instead")]
		public int? GetIntSetting(string name)
		{
			return GetIntSetting(p, name);
		}
		public static int GetIntSetting(IConfigProvider p, string name, int defaultValue)
		{
			// The default covers only a missing setting. A value that cannot be converted still
			// throws.
			return GetIntSetting(p, name) ?? defaultValue;
		}
		public static int? GetIntSetting(IConfigProvider p, string name)
		{
			try
			{
				object o = p.GetSetting(name);
				if (!IsValueDefined(o)) { return null; }
				if (o is int) { return (int)o; }
				// Convert.ToInt32 rounds doubles and parses strings. For example, "6" gives 6 and
				// "6.5" throws.
				return Convert.ToInt32(o);
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(string.Format("Error parsing configuration setting '{0}'", name), ex);
			}
		}
		
		public bool GetBoolSetting(string name, bool defaultValue)
		{
			return GetBoolSetting(p, name, defaultValue);
		}
		[Obsolete("Use GetBoolSetting(string, bool) instead")]
		public bool? GetBoolSetting(string name)
		{
			return GetBoolSetting(p, name);
		}
		public static bool GetBoolSetting(IConfigProvider p, string name, bool defaultValue)
		{
			return GetBoolSetting(p, name) ?? defaultValue;
		}
		public static bool? GetBoolSetting(IConfigProvider p, string name)
		{
			try
			{
				object o = p.GetSetting(name);
				if (!IsValueDefined(o)) { return null; }
				if (o is bool) { return (bool)o; }
				var sv = o as string;
				if (sv != null)
				{
					// Matching "true" and "false" ignores case. Other strings go to
					// Convert.ToBoolean, which throws on values such as "1".
					if (sv.Equals("true", StringComparison.OrdinalIgnoreCase)) { return true; }
					if (sv.Equals("false", StringComparison.OrdinalIgnoreCase)) { return false; }
				}
				return Convert.ToBoolean(o);
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(string.Format("Error parsing configuration setting '{0}'", name), ex);
			}
		}

		public decimal GetDecimalSetting(string name, decimal defaultValue)
		{
			return GetDecimalSetting(p, name, defaultValue);
		}
		public static decimal GetDecimalSetting(IConfigProvider p, string name, decimal defaultValue)
		{
			try
			{
				object o = p.GetSetting(name);
				// Unlike the int and bool getters, a string that cannot be parsed gives the default
				// here, and nothing is thrown.
				if (o == null) { return defaultValue; }
				if (o is decimal) { return (decimal)o; }
				if (o is int || o is double) { return Convert.ToDecimal(o); }
				var sv = o as string;
				decimal result;
				if (sv != null && decimal.TryParse(sv, out result)) { return result; }
				return defaultValue;
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(string.Format("Error parsing configuration setting '{0}'", name), ex);
			}
		}
		
		public string GetStringSetting(string name)
		{
			return GetStringSetting(p, name);
		}
		public string GetStringSetting(string name, string defaultValue)
		{
			return GetStringSetting(p, name, defaultValue);
		}
		public static string GetStringSetting(IConfigProvider p, string name, string defaultValue)
		{
			string value = GetStringSetting(p, name);
			// An empty string is treated as missing here, while the overload with one argument
			// returns it as it is.
			return string.IsNullOrEmpty(value) ? defaultValue : value;
		}
		public static string GetStringSetting(IConfigProvider p, string name)
		{
			object v = p.GetSetting(name);
			if (v == null) { return null; }
			return Convert.ToString(v);
		}
		
		public string[] GetMultiStringSetting(string name, System.Text.RegularExpressions.Regex splitPattern)
		{
			return GetMultiStringSetting(p, name, splitPattern);
		}
		public string[] GetMultiStringSetting(string name, params char[] separators)
		{
			return GetMultiStringSetting(p, name, separators);
		}
		public static string[] GetMultiStringSetting(IConfigProvider p, string name, System.Text.RegularExpressions.Regex splitPattern)
		{
			return GetMultiStringSetting(p, name, splitPattern.Split);
		}
		public static string[] GetMultiStringSetting(IConfigProvider p, string name, params char[] separators)
		{
			return GetMultiStringSetting(p, name, delegate(string s) { return s.Split(separators); });
		}
		public string[] GetMultiStringSetting(string name, Converter<string, string[]> splitFunction)
		{
			return GetMultiStringSetting(p, name, splitFunction);
		}
		public static string[] GetMultiStringSetting(IConfigProvider p, string name, Converter<string, string[]> splitFunction)
		{
			// Given a (single) setting that has multiple string values, split them up into an array.
			// The actual split function is parameterized (in its rudimentary form, this is a
			// single-char or multi-char delimiter type of scenario, but there are also cases where
			// a regex-based method can be useful).
			
			/*
			<sc:setting name="AdditionalPropertyNames">
				<sc:sValue>SiteId</sc:sValue>
				<sc:sValue>ParkId</sc:sValue>
				<sc:sValue>Area</sc:sValue>
				<sc:sValue>Location</sc:sValue>
				<sc:sValue>AppDisplayName</sc:sValue>
			</sc:setting>
			*/
			object o = p.GetSetting(name);
			if (o == null) { return null; }
			// A provider that already holds a string array skips the split function.
			if (o is string[]) { return (string[])o; }
			var s = Convert.ToString(o);
			return splitFunction(s);
		}


		/// <summary>
		/// Return true if the given setting object is considered to 
		/// specify a value.  If the result is false, it means that the
		/// setting value can be assumed to be "unspecified" (effectively null,
		/// even though it might be an empty string or other object).
		/// </summary>
		/// <param name="o"></param>
		/// <returns></returns>
		private static bool IsValueDefined(object o)
		{
			return o == null ? false : true;
		}

		private readonly IConfigProvider p;
	}
}
