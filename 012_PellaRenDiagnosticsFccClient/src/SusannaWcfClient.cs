using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using PellaRen.Diagnostics.Framework;

namespace PellaRen.Diagnostics.FccClient
{
    public class SusannaWcfClient : IDisposable
    {
        private const string _bindingName = "SusannaAgentBinding";
        public ISusannaAgent Agent { get; }
        public ChannelFactory<ISusannaAgent> Factory { get; }
        public SusannaWcfClient()
        {
            var binding = GetBinding();
            var port = ConfigurationManager.AppSettings["susannaPort"] ?? "8089";
            var exampleEndpoint = $"net.tcp://127.0.0.1:{port}/SusannaAgent/SusannaAgent";
            // A full address under "susannaEndpoint" takes precedence, so the port setting only
            // matters when no address is set.
            var settingsEndpoint = ConfigurationManager.AppSettings["susannaEndpoint"] ?? exampleEndpoint;
            var endpoint = new EndpointAddress(settingsEndpoint);
            this.Factory = new ChannelFactory<ISusannaAgent>(binding, endpoint);
            this.Agent = this.Factory.CreateChannel();
        }

        public Binding GetBinding()
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var group = config.SectionGroups["system.serviceModel"] as ServiceModelSectionGroup;
            // The null-coalescing operator binds before the conditional, so a missing section,
            // collection or entry gives false. The named constructor then only runs when the entry
            // exists.
            var binding = group?.Bindings?.NetTcpBinding?.Bindings?.ContainsKey(_bindingName) ?? false
                ? new NetTcpBinding(_bindingName)
                : new NetTcpBinding
                {
                    SendTimeout = new TimeSpan(0, 1, 0),
                    Security = new NetTcpSecurity
                    {
                        Mode = SecurityMode.None,
                    },
                };

            return binding;
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The channel is closed before its factory.
                if (this.Agent is IClientChannel channel)
                {
                    channel.Close();
                }

                if (this.Factory != null)
                {
                    this.Factory.Abort();
                    this.Factory.Close();
                }
            }
        }

        /// <summary>
        /// Passing false leaves the WCF objects alone, since the finalizer may run after they are
        /// finalized.
        /// </summary>
        ~SusannaWcfClient()
        {
            Dispose(false);
        }
        #endregion
    }
}
