using System.Configuration;

namespace PellaRen.Common.Configuration
{
    /// <summary>
    /// Reads settings from an appSettings collection that may be missing.
    /// </summary>
    public static class ConfigurationManagerEx
    {
        /// <summary>
        /// The value of key, or defaultValue when the collection is null or the key is missing or
        /// empty.
        /// </summary>
        public static string GetRequiredStringSetting(this KeyValueConfigurationCollection appSettings, string key, string defaultValue)
        {
            var value = appSettings?[key]?.Value;
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }
    }
}
