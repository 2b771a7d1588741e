using System;
using WelsaLor.Util;
using WelsaLor.Logging;

namespace WelsaLor.DataChannels
{
    /// <summary>
    /// Adds a one-way state machine: only the first Opened or Failed outcome takes effect, and
    /// later calls are ignored.
    /// </summary>
    public abstract class DataChannelFactoryEx : DataChannelFactory
    {
        protected ConfigHelper _config { get { return _context.Config; } }
        WelsaLorLogger _logger { get { return _context.Logger; } }

        /// <summary>
        /// If false, the factory is opened on the calling thread before Open() returns.
        /// If true, the factory will immediately return and then fire its Opened
        /// event as soon as it has connected.
        /// </summary>
        protected virtual bool OpenOnBackgroundThread { get { return false; } }

        private string _name;
        private enum ChannelState
        {
            Opening,
            Opened,
            Failed
        }
        private ChannelState _channelState;
        private readonly object _channelStateSyncRoot = new object();

        protected DataChannelFactoryEx(DataChannelContext ctx) : base(ctx)
        {
            _name = this.GetType().Name; // initial value, can be replaced
        }

        protected WelsaLorLogger GetLogger()
        {
            return _logger;
        }

        protected override void OnDataChannelFailed()
        {
            lock (_channelStateSyncRoot)
            {
                // Failure after a successful open is ignored; the Closed event of the channel is
                // how losses are reported then.
                if (_channelState != ChannelState.Opening)
                    return;
                _channelState = ChannelState.Failed;
                base.OnDataChannelFailed();
            }
        }

        protected override void OnDataChannelOpened(IDataChannel channel)
        {
            lock (_channelStateSyncRoot)
            {
                if (_channelState != ChannelState.Opening)
                    return;
                _channelState = ChannelState.Opened;
                base.OnDataChannelOpened(channel);
            }
        }

        protected override void OnDataChannelOpening(IDataChannel dc)
        {
            lock (_channelStateSyncRoot)
            {
                if (_channelState != ChannelState.Opening)
                    return;
                base.OnDataChannelOpening(dc);
            }
        }

        public string Name { get { return _name; } set { _name = value; } }
        protected void LogMessage(string s)
        {
            _logger.LogMessage(MsrLib.Logging.MsrLogLevel.Debug, (_context.LogPrefix + Name + ": " + s));
        }

        protected void LogMessage(string f, params object[] a)
        {
            _logger.LogMessage(MsrLib.Logging.MsrLogLevel.Debug, (_context.LogPrefix + Name + ": " + f), a);
        }

        /// <summary>
        /// Sealed so every subclass gets the same catch, which turns an exception from OpenImpl
        /// into a failure event.
        /// </summary>
        public sealed override void Open()
        {
            if (OpenOnBackgroundThread)
            {
                System.Threading.ThreadPool.QueueUserWorkItem(DoOpen);
            }
            else
            {
                DoOpen(null);
            }
        }

        private void DoOpen(object unused)
        {
            try
            {
                OpenImpl();
            }
            catch (Exception ex)
            {
                LogMessage("Open() failed: {0}", ex);
                OnDataChannelFailed();
            }
        }

        protected abstract void OpenImpl();
    }
}
