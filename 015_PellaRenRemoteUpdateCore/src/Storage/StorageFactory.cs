/*
 * Picks storage and blob handler implementations from enum values and holds the process-wide proxy
 * that each new AzureStorage copies.
 */
using PellaRen.Common.Storage;
using System;
using PellaRen.RemoteUpdateCore.Models;

namespace PellaRen.RemoteUpdateCore.Storage
{
    public static class StorageFactory
    {
        public static Uri ProxyUrl;
        internal static IBlobHandler GetBlobHandler(BlobType blobType, string blobPath)
        {
            // Any blob type other than InMemory gets a local-storage handler built with blobPath.
            if (blobType == BlobType.InMemory) 
            {
                return new InMemoryBlobHandler();
            }
            else
            {
                return new LocalStorageBlobHandler(blobPath);
            }
        }

        public static StorageType GetStorageType(int storageTypeId)
        {
            StorageType storageTypeEnum;

            // Enum.TryParse accepts any numeric string, even one with no named member, so
            // IsDefined is also needed; for example, 99 parses but is undefined, so it becomes
            // Unknown.
            if(
                !Enum.TryParse(storageTypeId.ToString(), out storageTypeEnum) ||
                !Enum.IsDefined(typeof(StorageType), storageTypeEnum)
            )
            {
                storageTypeEnum = StorageType.Unknown;
            }

            return storageTypeEnum;
        }

        public static IStorage GetRemoteStorageHandler(StorageType storageType)
        {
            switch (storageType)
            {
                case StorageType.FilePath:
                    return new LocalStorage();
                case StorageType.Azure:
                default:
                    return new AzureStorage { ProxyUrl = ProxyUrl};
            }
        }
    }
}
