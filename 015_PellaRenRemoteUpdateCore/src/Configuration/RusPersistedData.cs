/*
 * Exposes the service's update command id and service version as properties backed by a
 * hierarchical persisted store. Each read and write goes straight to the store under a key equal
 * to the property name.
 */
using PellaRen.Common.PersistedData;

namespace PellaRen.RemoteUpdateCore.Configuration
{
    public class RusPersistedData
    {
        private readonly IHierarchicalPersistedData _persistedData;

        public RusPersistedData(IHierarchicalPersistedData persistedData)
        {
            _persistedData = persistedData;
        }

        public string CommandId
        {
            get => _persistedData.GetValue<string>(nameof(CommandId));
            set => _persistedData.SetValue(nameof(CommandId), value);
        }

        public string ServiceVersion
        {
            get => _persistedData.GetValue<string>(nameof(ServiceVersion));
            set => _persistedData.SetValue(nameof(ServiceVersion), value);
        }

        public void ClearUpdateRusCommandId()
        {
            // Clearing writes empty strings rather than removing the keys.
            CommandId = string.Empty;
            ServiceVersion = string.Empty;
        }
    }
}
