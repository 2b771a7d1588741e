/*
 * Keeps one process-wide wrapper around a TorQueue, passing offline checks, enqueue attempts, the
 * count and disposal straight through to it. CreateInstance must run before Instance is read,
 * since Instance returns null until then; the first logger given wins and later calls change
 * nothing. Each record removed from the queue has its request and reply logged at debug level
 * through the scrubbing serializer, followed by the remaining count.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Web.Services.Protocols;

using Freeway.Clients;
using Freeway.Clients.SoapWebReference;

using PellaRen.Components.Tor;
using PellaRen.Components.OfflineTracker;

using WelsaLor;
using WelsaLor.Utilities;

namespace WelsaLor.TOR
{
    using LogLevel = PellaRen.Components.OfflineTracker.LogLevel;

    public class TORQueue : IForceOffline, IDisposable
    {
        private static TORQueue _singleton;

        private TorQueue _queue;

        private ISfcLogger _logger;

        /// <summary>
        /// Private, so instances come only from CreateInstance, which passes 3 as TorQueue's
        /// force-offline limit.
        /// </summary>
        private TORQueue(ISfcLogger logger, int forceOfflineLimit)
        {
            _logger = logger;
            _queue = new TorQueue(_logger, forceOfflineLimit);
            // Subscribing here logs removals for the whole life of the singleton.
            _queue.RecordRemoved += OnRecordRemoved;
        }

        private void OnRecordRemoved(Object sender, TorRecordRemovedEventArgs e)
        {
            _logger.LogMessage(LogLevel.Debug, "TORQueue: {0}", ScrubbingSerializer.SerializeToXml(e.Result.RequestMessage, ObjectLogMode.PrettyPrint));
            _logger.LogMessage(LogLevel.Debug, "TORQueue: {0}", ScrubbingSerializer.SerializeToXml(e.Result.ReplyMessage, ObjectLogMode.PrettyPrint));
            _logger.LogMessage(LogLevel.Debug, "TORQueue: count = {0}",this.Count);
        }

        public static TORQueue Instance
        {
            get
            {
                return TORQueue._singleton;
            }
        }

        private static readonly object _lock = new object();

        /// <summary>
        /// The outer test skips the lock once the instance exists, and the inner test stops two
        /// threads that both passed the outer test from creating two queues.
        /// </summary>
        public static void CreateInstance(ISfcLogger logger)
        {
            if (_singleton == null)
            {
                lock (_lock)
                {
                    if (_singleton == null)
                    {
                        TORQueue._singleton = new TORQueue(logger, 3);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps an MsrLib logger in an SfcLogger and follows the same create-once rule.
        /// </summary>
        public static void CreateInstance(MsrLib.Logging.IMsrLogger logger)
        {
            CreateInstance(new SfcLogger(logger));
        }

        public bool IsForceOffline(bool forceOnline, bool isReplayEvent)
        {
            return _queue.IsForceOffline(forceOnline, isReplayEvent);
        }


        public int Count
        {
            get { return _queue.Count; }
        }

        /// <summary>
        /// Only the inner queue is disposed, and Instance keeps returning this object afterwards.
        /// </summary>
        public void Dispose()
        {
            _queue.Dispose();
        }

        public bool TryEnqueue(WebException exception, RequestMessage request, FreewayConfiguration configuration)
        {
            return _queue.TryEnqueue(exception, request, configuration);
        }
    }
}
