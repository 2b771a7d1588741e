using System;
using System.Collections.Generic;
using System.Linq;

namespace PellaRen.AssetManagement.Client.Queue.InMemory
{
    /// <summary>
    /// The file cache of AmaSqlite kept in process memory: one file per url, found only with its
    /// hash.
    /// </summary>
    internal class InMemoryFileCache : IFileCache
    {
        private readonly object _syncRoot = new object();
        private readonly Dictionary<string, Tuple<byte[], string, DateTime>> _files = new Dictionary<string, Tuple<byte[], string, DateTime>>();

        public byte[] LookupFile(string absoluteUriPath, string hash)
        {
            if (string.IsNullOrEmpty(hash))
            {
                return null;
            }

            lock (_syncRoot)
            {
                return _files.TryGetValue(absoluteUriPath, out var file) && file.Item2 == hash ? file.Item1 : null;
            }
        }

        public void CacheFile(string absoluteUriPath, byte[] blob, string hash)
        {
            if (string.IsNullOrEmpty(hash))
            {
                return;
            }

            lock (_syncRoot)
            {
                _files[absoluteUriPath] = Tuple.Create(blob, hash, DateTime.UtcNow);
            }
        }

        public void PurgeOldFiles()
        {
            var purgeDays = AssetManagementSettings.GetSettings().SqliteFileCachePurgeDays;
            if (purgeDays <= 0)
            {
                return;
            }

            lock (_syncRoot)
            {
                var pruneDate = DateTime.UtcNow.AddDays(-purgeDays);
                foreach (var url in _files.Where(f => f.Value.Item3 < pruneDate).Select(f => f.Key).ToList())
                {
                    _files.Remove(url);
                }
            }
        }

        public void Truncate()
        {
            lock (_syncRoot)
            {
                _files.Clear();
            }
        }
    }
}
