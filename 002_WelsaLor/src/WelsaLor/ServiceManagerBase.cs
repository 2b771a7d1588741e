namespace WelsaLor
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    /// <summary>
    /// Hosts a WCF service: creates the host on the given base addresses, adds one endpoint per
    /// contract and base address at UrlAddress, with a binding chosen by the address scheme, and
    /// opens it.
    /// </summary>
    public abstract class ServiceManagerBase
    {
        /// <summary>
        /// Raised after the host is created and before it opens, so behaviors can still be added.
        /// </summary>
        public event EventHandler ServiceHostCreated;

        public ServiceHost ServiceHost { get; private set; }

        protected abstract ServiceHost CreateServiceHost(Uri[] uri_list);

        protected abstract string UrlAddress { get; }

        protected abstract IEnumerable<Type> GetEndpointContracts();

        protected virtual Binding CreateBinding(Type t, BindingType bindingType)
        {
            switch (bindingType)
            {
                case BindingType.NetTcp:
                    return new NetTcpBinding();
                case BindingType.NetNamedPipe:
                    return new NetNamedPipeBinding();
                case BindingType.Https:
                    return new BasicHttpBinding(BasicHttpSecurityMode.Transport);
                default:
                    return new BasicHttpBinding();
            }
        }

        public void Start(Uri[] uri_list)
        {
            ServiceHost host = CreateServiceHost(uri_list);
            ServiceHost = host;
            ServiceHostCreated?.Invoke(this, EventArgs.Empty);

            foreach (Type contract in GetEndpointContracts())
            {
                foreach (Uri uri in uri_list)
                {
                    Binding binding = CreateBinding(contract, GetBindingType(uri));
                    // As WCF resolves a relative address: below the base address, as a directory.
                    Uri baseUri = uri.AbsoluteUri.EndsWith("/") ? uri : new Uri(uri.AbsoluteUri + "/");
                    host.AddServiceEndpoint(contract, binding, new Uri(baseUri, UrlAddress));
                }
            }
            host.Open();
        }

        private static BindingType GetBindingType(Uri uri)
        {
            switch (uri.Scheme)
            {
                case "net.tcp":
                    return BindingType.NetTcp;
                case "net.pipe":
                    return BindingType.NetNamedPipe;
                case "https":
                    return BindingType.Https;
                case "http":
                    return BindingType.Http;
                default:
                    throw new ArgumentException("Unsupported service address scheme: " + uri.Scheme);
            }
        }
    }
}
