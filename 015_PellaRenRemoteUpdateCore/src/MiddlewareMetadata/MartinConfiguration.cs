/*
 * Exposes two string values from hierarchical persisted data under the keys InstallDir and
 * configPath; note that the keys differ in case. Every get and set goes straight to the store with
 * no caching. MartinMetadata reads these values to replace its default executable folder and
 * config path.
 */
using PellaRen.Common.PersistedData;

namespace PellaRen.RemoteUpdateCore.MiddlewareMetadata
{
    public class MartinConfiguration
    {
        private readonly IHierarchicalPersistedData _persistedData;

        public MartinConfiguration(IHierarchicalPersistedData persistedData)
        {
            this._persistedData = persistedData;
        }

        public string InstallDir
        {
            get
            {
                return this._persistedData.GetValue<string>("InstallDir");
            }
            set
            {
                this._persistedData.SetValue("InstallDir", value);
            }
        }
        public string ConfigPath
        {
            get
            {
                return this._persistedData.GetValue<string>("configPath");
            }
            set
            {
                this._persistedData.SetValue("configPath", value);
            }
        }
    }
}
