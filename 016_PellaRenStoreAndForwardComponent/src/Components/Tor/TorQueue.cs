using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml.Serialization;

using Freeway.Clients;
using Freeway.Clients.SoapWebReference;

using PellaRen.Components.OfflineTracker;

namespace PellaRen.Components.Tor
{
    /// <summary>
    /// Timeout reversal queue. A request whose online call failed after it may have reached the
    /// gateway is kept and sent again as a timeout reversal (torService) on a background timer
    /// until the gateway accepts it; it then leaves the queue and RecordRemoved is raised. While
    /// the queue holds forceOfflineLimit records or more it reports force-offline.
    /// </summary>
    public class TorQueue : IForceOffline, IDisposable
    {
        /// <summary>
        /// Wait between reversal passes over the queue.
        /// </summary>
        private static readonly TimeSpan DefaultRetryInterval = TimeSpan.FromSeconds(30);

        private const string Accept = "ACCEPT";

        private static readonly XmlSerializer RequestSerializer = new XmlSerializer(typeof(RequestMessage));

        private sealed class TorRecord
        {
            public RequestMessage Request;
            public FreewayConfiguration Configuration;
        }

        private readonly ISfcLogger _logger;
        private readonly int _forceOfflineLimit;
        private readonly List<TorRecord> _records = new List<TorRecord>();
        private readonly object _lock = new object();
        private readonly object _passLock = new object();
        private readonly Timer _timer;
        private bool _disposed;

        public event EventHandler<TorRecordRemovedEventArgs> RecordRemoved;

        public TorQueue(ISfcLogger logger, int forceOfflineLimit)
        {
            _logger = logger;
            _forceOfflineLimit = forceOfflineLimit;
            _timer = new Timer(Retry, null, Timeout.Infinite, Timeout.Infinite);
        }

        public int Count
        {
            get
            {
                lock (_lock)
                {
                    return _records.Count;
                }
            }
        }

        /// <summary>
        /// Offline while the queue holds forceOfflineLimit records or more, unless online is forced.
        /// </summary>
        public bool IsForceOffline(bool forceOnline, bool isReplayEvent)
        {
            return !forceOnline && Count >= _forceOfflineLimit;
        }

        /// <summary>
        /// Queues a reversal of the request when the failure may have left it processed at the
        /// gateway: a WebException other than one where no connection was made, for a request that
        /// carries a reversal key (SetTorKeys). The queue keeps its own copy of the request.
        /// </summary>
        public bool TryEnqueue(WebException exception, RequestMessage request, FreewayConfiguration configuration)
        {
            if (exception == null || !MayHaveReachedGateway(exception.Status) || string.IsNullOrEmpty(request.torKey))
            {
                return false;
            }

            RequestMessage reversal = Copy(request);
            reversal.torService = new TORService { run = "true" };
            int count;
            lock (_lock)
            {
                if (_disposed)
                {
                    return false;
                }
                _records.Add(new TorRecord { Request = reversal, Configuration = configuration });
                count = _records.Count;
                if (count == 1)
                {
                    _timer.Change(DefaultRetryInterval, Timeout.InfiniteTimeSpan);
                }
            }
            _logger?.LogMessage(LogLevel.Info, "TorQueue: request {0} queued for reversal after {1}; count = {2}", request.torKey, exception.Status, count);
            return true;
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _disposed = true;
            }
            _timer.Dispose();
        }

        private static bool MayHaveReachedGateway(WebExceptionStatus status)
        {
            switch (status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.SecureChannelFailure:
                case WebExceptionStatus.TrustFailure:
                    return false;
                default:
                    return true;
            }
        }

        private static RequestMessage Copy(RequestMessage request)
        {
            using (var writer = new StringWriter())
            {
                RequestSerializer.Serialize(writer, request);
                using (var reader = new StringReader(writer.ToString()))
                {
                    return (RequestMessage)RequestSerializer.Deserialize(reader);
                }
            }
        }

        /// <summary>
        /// One pass over the queue in order. A gateway that does not answer ends the pass; the
        /// next one follows after the retry interval while records remain.
        /// </summary>
        private void Retry(object state)
        {
            if (!Monitor.TryEnter(_passLock))
            {
                return;
            }
            try
            {
                TorRecord[] records;
                lock (_lock)
                {
                    if (_disposed)
                    {
                        return;
                    }
                    records = _records.ToArray();
                }

                foreach (TorRecord record in records)
                {
                    try
                    {
                        ReplyMessage reply = new SoapClient().RunTransaction(record.Configuration, record.Request);
                        if (reply == null || reply.decision != Accept)
                        {
                            _logger?.LogMessage(LogLevel.Warning, "TorQueue: reversal of {0} not accepted: {1} {2}", record.Request.torKey, reply?.decision, reply?.reasonCode);
                            continue;
                        }
                        lock (_lock)
                        {
                            _records.Remove(record);
                        }
                        _logger?.LogMessage(LogLevel.Info, "TorQueue: reversal of {0} accepted", record.Request.torKey);
                        RecordRemoved?.Invoke(this, new TorRecordRemovedEventArgs(new TorResult(record.Request, reply)));
                    }
                    catch (WebException e)
                    {
                        _logger?.LogMessage(LogLevel.Warning, "TorQueue: reversal of {0} failed, retrying later: {1}: {2}", record.Request.torKey, e.Status, e.Message);
                        break;
                    }
                    catch (Exception e)
                    {
                        _logger?.LogMessage(LogLevel.Error, "TorQueue: reversal of {0} failed: {1}", record.Request.torKey, e);
                    }
                }

                lock (_lock)
                {
                    if (!_disposed && _records.Count > 0)
                    {
                        _timer.Change(DefaultRetryInterval, Timeout.InfiniteTimeSpan);
                    }
                }
            }
            finally
            {
                Monitor.Exit(_passLock);
            }
        }
    }
}
