/*
 * Chooses the queue and file cache implementations from the configured QueueType. Both methods
 * switch on the same setting, so they pick matching backends: Sqlite takes both from
 * AmaSqlite.GetDatabase, while InMemory builds two separate objects.
 */
using PellaRen.AssetManagement.Client.Queue.InMemory;
using PellaRen.AssetManagement.Client.Queue.Sqlite;
using System;

namespace PellaRen.AssetManagement.Client.Queue {
    internal static class QueueFactory {
        internal static IEcosystemEventMessageQueue InitializeQueue(RemoteApplication remoteApplication, Action<string> logger) {
            switch (AssetManagementSettings.GetSettings().QueueType) {
                case QueueType.Sqlite:
                    return AmaSqlite.GetDatabase(remoteApplication, logger);
                case QueueType.InMemory:
                    return new InMemoryQueue();
                // None, or any unrecognised value, yields null; QueueAndStorageEngine then creates
                // no replayer.
                case QueueType.None:
                default:
                    return null;
            }
        }

        internal static IFileCache InitializeFileCache(RemoteApplication remoteApplication, Action<string> logger) {
            switch (AssetManagementSettings.GetSettings().QueueType) {
                case QueueType.Sqlite:
                    return AmaSqlite.GetDatabase(remoteApplication, logger);
                case QueueType.InMemory:
                    return new InMemoryFileCache();
                case QueueType.None:
                default:
                    return null;
            }
        }
    }
}
