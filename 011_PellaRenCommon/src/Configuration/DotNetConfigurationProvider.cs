using Microsoft.Extensions.Configuration;

namespace PellaRen.Common.Configuration
{
    /// <summary>
    /// Makes the appSettings of the application's .config file a configuration source.
    /// </summary>
    public class DotNetConfigurationProvider : Microsoft.Extensions.Configuration.ConfigurationProvider, IConfigurationSource
    {
        public IConfigurationProvider Build(IConfigurationBuilder builder) => this;

        public override void Load()
        {
            var appSettings = System.Configuration.ConfigurationManager.AppSettings;
            foreach (string key in appSettings.AllKeys)
            {
                Data[key] = appSettings[key];
            }
        }
    }
}
