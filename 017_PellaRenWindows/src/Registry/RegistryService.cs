/*
 * Maps each supported PersistedDataTypes value to a fixed key path under HKEY_LOCAL_MACHINE and
 * returns a new WindowsRegistry store opened on that path.
 */
using System;
using PellaRen.Common.PersistedData;
using PellaRen.RemoteUpdateCore;

namespace PellaRen.Windows.Registry
{
    public class RegistryService : IPersistedDataFactory<PersistedDataTypes>
    {
        public IHierarchicalPersistedData GetPersistedDataStore(PersistedDataTypes key)
        {
            // An unsupported key throws NotSupportedException here, before any store is created.
            var path = GetPath(key);
            return new WindowsRegistry(path);
        }

        private string GetPath(PersistedDataTypes dataType)
        {
            switch (dataType)
            {
                case PersistedDataTypes.MartinData:
                    return @"HKEY_LOCAL_MACHINE\Software\Pellaren\Martin";
                case PersistedDataTypes.RusUpdateData:
                    return @"HKEY_LOCAL_MACHINE\Software\Pellaren\RemoteUpdateService\Updates";
                case PersistedDataTypes.PalData:
                    return @"HKEY_LOCAL_MACHINE\Software\Pellaren\Atlas\Pal";
                // Any value not listed above, including a new enum member, throws
                // NotSupportedException.
                default:
                    throw new NotSupportedException();
            }
        }
    }
}
