/*
 * Reads and writes string values under a fixed HKEY_CURRENT_USER software key, with the caller's
 * key path appended to that prefix; the two-argument read falls back to an empty string.
 */
namespace WelsaLor.Utilities
{
	public class Registry
	{
		private static string pellarenRoot = @"HKEY_CURRENT_USER\Software\Pellaren\" ;

		public static string GetValue( string key, string value, string defaultValue )
		{
            return (string)Microsoft.Win32.Registry.GetValue(pellarenRoot + key, value, defaultValue);
		}

		public static string GetValue( string key, string name )
		{
			return GetValue( key, name, "" ) ;
		}

		public static void SetValue( string key, string name, string value )
		{
            Microsoft.Win32.Registry.SetValue(pellarenRoot + key, name, value);
		}
	}
}
