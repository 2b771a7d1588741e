using System;
using WelsaLor.Logging;
using WelsaLor.Util;

namespace WelsaLor.DataChannels
{
    /// <summary>
    /// This class exists to streamline the channel opening sequence.
    /// Upon failure the DataChannelFailed event will be fired and you can then attempt to connect via another channel.
    /// </summary>
    public abstract class DataChannelFactory
    {
        public abstract void Open();

        private bool _canceled;
        protected readonly DataChannelContext _context;

        public bool Canceled
        {
            get { return _canceled; }
        }

        private DataChannelMetafactory _nextFactory;
        public DataChannelMetafactory NextFactory
        {
            get { return _nextFactory; }
            set { _nextFactory = value; }
        }

        public event Action<IDataChannel> DataChannelOpening;

        public event Action<IDataChannel> DataChannelOpened;

        public event EventHandler DataChannelFailed;

        protected DataChannelFactory(DataChannelContext context)
        {
            _context = context;
        }

        public virtual void Cancel()
        {
            _canceled = true;
        }

        /// <summary>
        /// Only the final factory raises Opening; intermediate stages stay silent so listeners see
        /// just the channel that will be used.
        /// </summary>
        protected virtual void OnDataChannelOpening(IDataChannel dc)
        {
            if (NextFactory != null)
            {
                // we don't want this event to go chasing its tail
                // should probably not abuse the Open event in general
                return;
            }

            var ev = DataChannelOpening;
            if (ev != null)
            {
                try
                {
                    ev(dc);
                }
                catch { }
            }
        }

        protected virtual void OnDataChannelOpened(IDataChannel channel)
        {
            try
            {
                // If there is a next stage, this channel is handed to it and the events are
                // forwarded, so only the last stage raises Opened.
                DataChannelMetafactory nextFactory = NextFactory;
                if (nextFactory != null)
                {
                    DataChannelFactory nextChannelFactory = nextFactory.CreateFactory(_context, channel);
                    // Adds the handlers currently subscribed; handlers added to this factory later
                    // do not reach the next stage.
                    nextChannelFactory.DataChannelFailed += DataChannelFailed;
                    nextChannelFactory.DataChannelOpening += DataChannelOpening;
                    nextChannelFactory.DataChannelOpened += DataChannelOpened;
                    nextChannelFactory.Open();
                }
                else
                {
                    var ev = DataChannelOpened;
                    if (ev != null)
                    {
                        ev(channel);
                    }
                }
            }
            catch
            {
                try
                {
                    channel.Dispose();
                }
                catch { }
                OnDataChannelFailed();
            }
        }

        protected virtual void OnDataChannelFailed()
        {
            try
            {
                var ev = DataChannelFailed;
                if (ev != null)
                {
                    ev(this, EventArgs.Empty);
                }
            }
            catch { }
        }
    }
}
