namespace WelsaLor.DataChannels
{
    /// <summary>
    /// DataChannelMetafactory creates a DataChannelFactory and passes on the next
    /// metafactory in the chain, e.g. { NetworkConnectionFactory, TlsSessionFactory, PoiProxyClientFactory }
    /// </summary>
    public abstract class DataChannelMetafactory
    {
        private DataChannelMetafactory _nextFactory;

        public DataChannelMetafactory NextFactory
        {
            get { return _nextFactory; }
            set { _nextFactory = value; }
        }

        /// <summary>
        /// The new factory inherits the next metafactory, which is how the chain carries on one
        /// stage at a time.
        /// </summary>
        public DataChannelFactory CreateFactory(DataChannelContext context, IDataChannel prevChannel)
        {
            DataChannelFactory newFactory = CreateFactoryImpl(context, prevChannel);
            newFactory.NextFactory = NextFactory; // Copy into the new factory
            AfterCreateFactory(newFactory);       // Give the Metafactory a chance to configure stuff.
            return newFactory;
        }

        protected virtual void AfterCreateFactory(DataChannelFactory factory)
        { }

        protected abstract DataChannelFactory CreateFactoryImpl(DataChannelContext context, IDataChannel prevChannel);
    }
}
