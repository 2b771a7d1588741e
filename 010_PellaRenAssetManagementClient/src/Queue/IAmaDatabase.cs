using System;

namespace PellaRen.AssetManagement.Client.Queue
{
    /// <summary>
    /// The database that holds the queue and the file cache.
    /// </summary>
    internal interface IAmaDatabase
    {
        void Truncate();

        void DeleteBeforeDate(DateTime pruneDate);
    }
}
