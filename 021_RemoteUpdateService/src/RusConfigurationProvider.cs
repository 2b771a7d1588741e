/*
 * Loads the base .NET configuration, then, when StorageProxyUrl is absent or empty, fills it from
 * the asset-management ProxyUrl setting.
 */
using PellaRen.AssetManagement.Client;
using PellaRen.Common.Configuration;

namespace RemoteUpdateService
{
    class RusConfigurationProvider : DotNetConfigurationProvider
    {
        public const string StorageProxyUrlKey = "StorageProxyUrl";

        public override void Load()
        {
            base.Load();

            // A non-empty configured value wins; if ProxyUrl is also null the key stays absent or
            // empty.
            if (!Data.ContainsKey(StorageProxyUrlKey) || string.IsNullOrEmpty(Data[StorageProxyUrlKey]))
            {
                var settings = AssetManagementSettings.GetSettings();
                if (settings.ProxyUrl != null)
                {
                    Data[StorageProxyUrlKey] = settings.ProxyUrl.ToString();
                }
            }            
        }
    }
}
