using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Security;
using System.Text;
using System.Threading;
using WelsaLor.Logging;
using WelsaLor.Util;

namespace WelsaLor.DataChannels
{
    /// <summary>
    /// Data channel that keeps a connection to the server alive by building
    /// the factory chain (network, optional TLS, POI proxy) and reconnecting
    /// with a randomized back-off whenever the linked channel goes away.
    /// </summary>
    internal class SusannaDataChannel : IDataChannel
    {
        private const int MIN_BACKOFF_TIME = 1000;
        private const int MAX_BACKOFF_TIME = 3000;

        private ConfigHelper _cfg;
        private WelsaLorLogger _logger;
        private string _loggingPrefix;
        private DataChannelContext _ctx;
        private DataChannelMetafactory _mf;
        private IDataChannel _linkedDataChannel;
        private readonly object _linkedDataChannelLock = new object();
        private bool _closed;
        private DataChannelFactory _factory;
        private IRequestDispatcher _dispatcher;
        private SusannaClientConnection cl;
        private IEnumerable<KeyValuePair<string, string>> _workstationInfo;
        private DateTime _lastConnectTime;
        private DateTime _throttleTime;
        private bool _linkedReceivePending;
        private bool _linkedDestroyPending;
        private Timer _restartConnectionTimer;
        private DataChannelAsyncRead _pendingRead;
        private string _name = "SusannaDataChannel";
        private Random _random = new Random();

        public string Host { get; set; }
        public string Port { get; set; }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public bool UseTls { get; set; }
        public string TlsCertificateHostname { get; set; }
        public RemoteCertificateValidationCallback CertificateValidationCallback { get; set; }

        public SusannaDataChannel(ConfigHelper cfg, WelsaLorLogger logger, IRequestDispatcher dispatcher, IEnumerable<KeyValuePair<string, string>> info)
        {
            _workstationInfo = info;
            _cfg = cfg;
            _logger = logger;
            _ctx = new DataChannelContext();
            // Example: info {a=1, b=2} gives the prefix "[a:1;b:2] ".
            _ctx.LogPrefix = _loggingPrefix = BuildLoggingPrefix(info);
            _ctx.Logger = logger;
            _ctx.Config = cfg;
            _dispatcher = dispatcher;
        }

        /// <summary>
        /// Expands a key with several values into one pair per value, in key order.
        /// </summary>
        private static KeyValuePair<string, string>[] NameValueCollectionToKeyValuePairs(NameValueCollection nvc)
        {
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>(nvc.Count);
            foreach (string key in nvc.Keys)
            {
                // Anything that looks like a password is left out
                if (key.ToLowerInvariant().Contains("password"))
                    continue;
                string[] values = nvc.GetValues(key);
                // Grows the capacity ahead of time for the extra values of a multi-valued key.
                if (values.Length > 1)
                    result.Capacity += values.Length - 1;
                foreach (string value in values)
                {
                    result.Add(new KeyValuePair<string, string>(key, value));
                }
            }
            return result.ToArray();
        }

        private static string BuildLoggingPrefix(IEnumerable<KeyValuePair<string, string>> info)
        {
            if (info == null)
                return string.Empty;
            List<KeyValuePair<string, string>> items = info.ToList();
            if (items.Count == 0)
                return string.Empty;
            StringBuilder sb = new StringBuilder("[");
            for (int i = 0; i < items.Count; ++i)
            {
                if (i > 0)
                    sb.Append(";");
                sb.Append(items[i].Key + ":" + items[i].Value);
            }
            sb.Append("] ");
            return sb.ToString();
        }

        public void Start()
        {
            _mf = GetMetafactory(_cfg);
            StartNewConnection();
        }

        private static void SwapArrayElements<T>(T[] array, int idx1, int idx2)
        {
            if (idx1 == idx2)
                return;
            T tmp = array[idx1];
            array[idx1] = array[idx2];
            array[idx2] = tmp;
        }

        /// <summary>
        /// Chain order is network, then TLS if UseTls is set, then the POI proxy; each stage builds
        /// on the channel the stage before it opened.
        /// </summary>
        private DataChannelMetafactory GetMetafactory(ConfigHelper cfg)
        {
            DataChannelMetafactory first = new NetworkConnectionFactory.Metafactory();
            DataChannelMetafactory last = first;
            if (UseTls)
            {
                TlsSessionFactory.Metafactory tls = new TlsSessionFactory.Metafactory();
                tls.CertificateValidationCallback = CertificateValidationCallback;
                // Without an explicit certificate hostname, the TLS target host is the connect
                // host.
                tls.TargetHost = TlsCertificateHostname ?? Host;
                last.NextFactory = tls;
                last = tls;
            }

            NameValueCollection nvc = new NameValueCollection();
            // Going through a NameValueCollection groups repeated keys together, which can reorder
            // the items.
            foreach (var kvp in _workstationInfo)
            {
                nvc.Add(kvp.Key, kvp.Value);
            }
            KeyValuePair<string, string>[] configData = NameValueCollectionToKeyValuePairs(nvc);

            // The workstation id always goes first
            int workstationIdIndex = Array.FindIndex(configData, kvp => kvp.Key == "workstationId");
            // Index 0 needs no swap, and -1 (not found) leaves the order unchanged.
            if (workstationIdIndex > 0)
                SwapArrayElements(configData, workstationIdIndex, 0);

            PoiProxyClientMetafactory proxy = new PoiProxyClientMetafactory();
            proxy.ConfigData = configData;
            last.NextFactory = proxy;
            return first;
        }

        /// <summary>
        /// Only the first call does any work; _closed is set under the lock before the teardown.
        /// </summary>
        public void Close()
        {
            lock (this)
            {
                if (_closed)
                    return;
                _closed = true;
            }
            Timer restartTimer = _restartConnectionTimer;
            if (restartTimer != null)
                restartTimer.Dispose();
            // Detaching the factory first cancels any connect in progress, so no new linked
            // channel appears during the teardown.
            AttachToFactory(null);
            lock (_linkedDataChannelLock)
            {
                if (_linkedDataChannel != null)
                {
                    _linkedDataChannel.Close();
                    _linkedDataChannel = null;
                }
            }
            // Fails an outstanding read so the caller blocked in EndRead gets
            // ObjectDisposedException.
            if (_pendingRead != null)
            {
                _pendingRead.Exception = new ObjectDisposedException("SusannaDataChannel");
                _pendingRead.SetCompleted(false);
            }
            OnClosed();
        }

        public bool IsClosed
        {
            get { return _closed; }
        }

        private void OnClosed()
        {
            ConnectionClosedCallback closed = Closed;
            if (closed == null)
                return;
            // Exceptions from Closed handlers are swallowed so teardown always completes.
            try
            {
                closed(this);
            }
            catch { }
        }

        public event ConnectionClosedCallback Closed;

        private IDataChannel GetLinkedDataChannel()
        {
            lock (_linkedDataChannelLock)
            {
                return _linkedDataChannel;
            }
        }

        /// <summary>
        /// Clears the link only if it still points at this channel, so a newer connection is not
        /// dropped.
        /// </summary>
        private void CloseDataChannel(IDataChannel dc)
        {
            lock (_linkedDataChannelLock)
            {
                if (_linkedDataChannel == dc)
                    _linkedDataChannel = null;
            }
            try
            {
                dc.Close();
            }
            catch { }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            IDataChannel dc = GetLinkedDataChannel();
            // When no channel is linked, dc is null and the call throws into the catch, so the
            // write is discarded.
            try
            {
                dc.Write(buffer, offset, count);
            }
            catch (Exception)
            {
                CloseDataChannel(dc);
            }
        }

        public void WriteEof()
        {
            IDataChannel dc = GetLinkedDataChannel();
            if (dc == null)
                return;
            try
            {
                dc.WriteEof();
            }
            catch (Exception)
            {
                CloseDataChannel(dc);
            }
        }

        public void Dispose()
        {
            Close();
        }

        private void LogMessage(string s)
        {
            _logger.LogMessage(MsrLib.Logging.MsrLogLevel.Debug, (_loggingPrefix + Name + ": " + s));
        }

        private void LogMessage(string f, params object[] a)
        {
            _logger.LogMessage(MsrLib.Logging.MsrLogLevel.Debug, (_loggingPrefix + Name + ": " + f), a);
        }

        /// <summary>
        /// Only one factory is hooked at a time; replacing it unhooks and cancels the previous one
        /// so its events are ignored.
        /// </summary>
        private void AttachToFactory(DataChannelFactory newFactory)
        {
            lock (this)
            {
                if (_factory != null)
                {
                    UnhookFactoryEvents(_factory);
                    _factory.Cancel();
                }
                _factory = newFactory;
                if (_factory != null)
                    HookFactoryEvents(_factory);
            }
        }

        private void UnhookFactoryEvents(DataChannelFactory factory)
        {
            factory.DataChannelOpening -= _factory_DataChannelOpening;
            factory.DataChannelFailed -= _factory_DataChannelFailed;
            factory.DataChannelOpened -= _factory_DataChannelOpened;
        }

        private void HookFactoryEvents(DataChannelFactory factory)
        {
            factory.DataChannelOpening += _factory_DataChannelOpening;
            factory.DataChannelFailed += _factory_DataChannelFailed;
            factory.DataChannelOpened += _factory_DataChannelOpened;
        }

        /// <summary>
        /// Only the last factory in the chain raises Opening, so this hooks the channel the
        /// connection will end up using.
        /// </summary>
        private void _factory_DataChannelOpening(IDataChannel arg)
        {
            arg.Closed += new ConnectionClosedCallback(arg_Closed);
        }

        /// <summary>
        /// Can run on a pool thread; the lock orders it against reads and closes of the linked
        /// channel.
        /// </summary>
        private void _factory_DataChannelOpened(IDataChannel arg)
        {
            lock (_linkedDataChannelLock)
            {
                if (_linkedDataChannel != null)
                {
                    LogMessage("Unexpected DataChannelOpened (we already have a _linkedDataChannel!)");
                    _linkedDataChannel.Closed -= new ConnectionClosedCallback(arg_Closed);
                    _linkedDataChannel.Close();
                    _linkedDataChannel = null;
                }
                _linkedDataChannel = arg;
                LogMessage("Linked data channel opened ({0})", arg);

                IStreamDataChannel sdc = (IStreamDataChannel)arg;
                cl = new SusannaClientConnection(sdc.GetStream(), sdc.RemoteEndpointName, _logger, _dispatcher, _cfg, _ctx.LogPrefix);
                cl.OnDropEvent += (sender, e) => sdc.Close();
                cl.StartReadingNextMessage();

                // A read started while disconnected is forwarded once a channel is linked.
                if (_pendingRead != null && !_pendingRead.IsCompleted)
                {
                    LogMessage("We have an outstanding read operation, calling BeginRead() on linked channel");
                    LinkedBeginRead();
                }
            }
        }

        /// <summary>
        /// Callers must hold, or have just left, the point where _linkedDataChannel was confirmed
        /// to be the closed channel.
        /// </summary>
        private void LinkedChannelDestroyed()
        {
            _linkedDataChannel.Close();
            _linkedDataChannel = null;
            RestartConnectionWithThrottle();
        }

        private void arg_Closed(IDataChannel sender)
        {
            sender.Closed -= new ConnectionClosedCallback(arg_Closed);
            lock (_linkedDataChannelLock)
            {
                if (_linkedDataChannel != sender)
                {
                    LogMessage("Ignoring Closed event from the wrong DataChannel");
                    return;
                }
                LogMessage("Linked data channel closed");
                // A pending BeginRead still refers to the channel, so teardown waits until its
                // callback runs.
                if (_linkedReceivePending)
                {
                    _linkedDestroyPending = true;
                    LogMessage("Linked channel still has a Read operation pending, deferring cleanup until it fully aborts");
                    return;
                }
            }
            LinkedChannelDestroyed();
        }

        private void _factory_DataChannelFailed(object sender, EventArgs e)
        {
            LogMessage("Factory failed to open data channel!");
            RestartConnectionWithThrottle();
        }

        private void StartNewConnection()
        {
            // Every attempt sets the earliest time for the next retry, 1 to 3 seconds after it
            // starts.
            _lastConnectTime = DateTime.UtcNow;
            // Random.Next excludes its upper bound, so the delay is 1000 to 2999 ms.
            _throttleTime = _lastConnectTime.AddMilliseconds(_random.Next(MIN_BACKOFF_TIME, MAX_BACKOFF_TIME));

            DataChannelContext context = new DataChannelContext();
            context.Config = _cfg;
            context.Logger = _logger;
            context.Host = Host;
            context.LogPrefix = _loggingPrefix;
            context.Port = Port;

            DataChannelFactory factory;
            try
            {
                // Only the first metafactory is created here; it builds later stages itself as
                // each one opens.
                factory = _mf.CreateFactory(context, null);
            }
            catch (Exception ex)
            {
                LogMessage("Error creating data channel factory: {0}", ex);
                // A factory that cannot be built ends this channel for good; no retry is made.
                Close();
                return;
            }
            AttachToFactory(factory);
            factory.Open();
        }

        private void RestartConnectionWithThrottle()
        {
            if (_closed)
                return;

            // Counts from the start of the last attempt, so a slow failure retries sooner or at
            // once.
            TimeSpan wait = _throttleTime - DateTime.UtcNow;
            if (wait.TotalMilliseconds < 1)
            {
                ThreadPool.QueueUserWorkItem(RestartConnection);
                return;
            }

            LogMessage("Waiting {0} before retrying connection", wait);
            int waitMs = (int)wait.TotalMilliseconds;
            // A wait longer than the maximum can only come from the clock going back, so it is
            // capped at 3000 ms.
            if (waitMs > MAX_BACKOFF_TIME)
            {
                LogMessage("Wait time is impossibly high ({0} ms), did the clock change?", waitMs);
                waitMs = MAX_BACKOFF_TIME;
            }
            // The timer is kept in a field so it is not collected before it fires.
            _restartConnectionTimer = new Timer(RestartConnection, null, waitMs, Timeout.Infinite);
        }

        private void RestartConnection(object dummy)
        {
            _restartConnectionTimer = null;
            if (_closed)
                return;
            try
            {
                StartNewConnection();
            }
            catch (Exception ex)
            {
                LogMessage("Unhandled exception in StartNewConnection(): {0}", ex);
            }
        }

        private void LinkedBeginRead()
        {
            _linkedReceivePending = true;
            try
            {
                // The channel is passed as state so the completion can tell whether it belongs to
                // the current link.
                _linkedDataChannel.BeginRead(_pendingRead.buffer, _pendingRead.offset, _pendingRead.count, InnerReadCompleted, _linkedDataChannel);
            }
            catch (Exception ex)
            {
                LogMessage("LinkedBeginRead(): Error: {0}", ex);
                _linkedReceivePending = false;
            }
        }

        /// <summary>
        /// Only one read may be outstanding; it stays pending, possibly across reconnects, until a
        /// channel delivers data.
        /// </summary>
        public IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            DataChannelAsyncRead read = new DataChannelAsyncRead(this, buffer, offset, count, callback, state);
            if (_pendingRead != null)
                throw new InvalidOperationException("There is already a pending read operation on this channel!");
            if (_linkedReceivePending)
                throw new Exception("_linkedChannelHasPendingRead is true but there is no pending read operation?!?");

            lock (_linkedDataChannelLock)
            {
                _pendingRead = read;
                if (_linkedDataChannel != null)
                    LinkedBeginRead();
                return _pendingRead;
            }
        }

        private void LinkedReadCompleted()
        {
            _linkedReceivePending = false;
            if (_linkedDestroyPending)
            {
                LogMessage("We got a close notification during the read operation; destroying the channel now.");
                _linkedDestroyPending = false;
                LinkedChannelDestroyed();
            }
        }

        /// <summary>
        /// The lock orders completions against channel switches and closes.
        /// </summary>
        private void InnerReadCompleted(IAsyncResult asyncResult)
        {
            lock (_linkedDataChannelLock)
            {
                IDataChannel dc = (IDataChannel)asyncResult.AsyncState;
                // A completion from a replaced channel is still ended, to release it, but its data
                // is dropped.
                if (dc != _linkedDataChannel)
                {
                    LogMessage("InnerReadCompleted() called, but it's not our current data channel!.");
                    try
                    {
                        dc.EndRead(asyncResult);
                    }
                    catch { }
                    return;
                }

                int bytesRead;
                try
                {
                    bytesRead = dc.EndRead(asyncResult);
                    LinkedReadCompleted();
                    LogMessage("InnerReadCompleted(): read {0} bytes", bytesRead);
                }
                catch (Exception ex)
                {
                    LinkedReadCompleted();
                    LogMessage("InnerReadCompleted(): exception: {0}", ex);
                    return;
                }

                // A zero-byte read leaves the outer read pending until a later channel delivers
                // data.
                if (bytesRead > 0)
                {
                    _pendingRead.ReadCount = bytesRead;
                    _pendingRead.SetCompleted(asyncResult.CompletedSynchronously);
                }
            }
        }

        /// <summary>
        /// Blocks until data arrives or Close fails the read.
        /// </summary>
        public int EndRead(IAsyncResult iar)
        {
            if (iar != _pendingRead)
                throw new InvalidOperationException("This isn't the currently pending read operation");
            _pendingRead.WaitUntilCompleted();
            DataChannelAsyncRead read = _pendingRead;
            _pendingRead = null;
            if (read.Exception != null)
                throw read.Exception;
            return read.ReadCount;
        }

        public override string ToString()
        {
            return Name;
        }

        private void cl_OnDropEvent(object sender, DropEventArgs e)
        {
            ReopenDataChannel();
        }

        public void ReopenDataChannel()
        {
            StartNewConnection();
        }

        private class PoiProxyClientMetafactory : DataChannelMetafactory
        {
            public KeyValuePair<string, string>[] ConfigData;

            protected override DataChannelFactory CreateFactoryImpl(DataChannelContext context, IDataChannel prevChannel)
            {
                return new PoiProxyClientFactory(context, prevChannel, ConfigData);
            }
        }

        private class DataChannelAsyncRead : MiscUtil.PublicAsyncResultBase
        {
            public byte[] buffer;
            public int offset;
            public int count;
            public int ReadCount;
            public Exception Exception;

            public DataChannelAsyncRead(object owner, byte[] buffer, int offset, int count, AsyncCallback callback, object state)
                : base(owner, callback, state)
            {
                this.buffer = buffer;
                this.offset = offset;
                this.count = count;
            }
        }
    }
}
