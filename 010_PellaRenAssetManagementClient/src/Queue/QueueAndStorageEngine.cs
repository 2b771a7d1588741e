using System;

namespace PellaRen.AssetManagement.Client.Queue {
    /// <summary>
    /// Note: Currently the Queue and File cache are managed in two different columns in the same table in the SQLite DB.
    /// </summary>
    internal class QueueAndStorageEngine : IDisposable {
        private readonly object _disposeLock = new object();

        internal IEcosystemEventMessageQueue Queue { get; private set; }
        internal IFileCache Cache { get; private set; }
        internal QueueReplayer Replayer { get; private set; }
        private bool _disposing;

        /// <summary>
        /// With QueueType None both are null and no replayer is created, so callers must handle a
        /// null Replayer.
        /// </summary>
        public QueueAndStorageEngine(RemoteApplication remoteApplication, QueueReplayer.SendEventDelegate sendDelegate, Action<string> logStub) {
            Queue = QueueFactory.InitializeQueue(remoteApplication, logStub);
            Cache = QueueFactory.InitializeFileCache(remoteApplication, logStub);
            if (Queue != null)
                Replayer = new QueueReplayer(Queue, Cache, sendDelegate);
        }


        #region IDisposable Members
        /// <summary>
        /// Only the first call disposes; Cache is not disposed here.
        /// </summary>
        public void Dispose() {
            lock (_disposeLock) {
                if (_disposing)
                    return;
                _disposing = true;
            }
            Replayer?.Dispose();
            Replayer = null;
            Queue?.Dispose();
            Queue = null;
        }
        #endregion

    }
}
