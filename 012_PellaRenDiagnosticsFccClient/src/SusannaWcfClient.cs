/*
 * Opens a duplex WCF connection over net.tcp to an agent service and serves as that connection's
 * callback object, whose handlers all do nothing. The constructor builds the binding first, then
 * picks the address: the susannaEndpoint setting if present, otherwise a loopback URL on the
 * susannaPort setting (8089 by default). Dispose shuts down the channel before its factory. The
 * finalizer passes false, so it releases nothing.
 */
using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using PellaRen.Diagnostics.Framework;
using WelsaLor;

namespace PellaRen.Diagnostics.FccClient
{
    public class SusannaWcfClient : IDisposable, ISusannaCallBacks
    {
        private const string _bindingName = "SusannaAgentBinding";
        public ISusannaAgent Agent { get; }
        public ChannelFactory<ISusannaAgent> Factory { get; }
        public SusannaWcfClient()
        {
            var binding = GetBinding();
            // The port only matters when susannaEndpoint is absent, because a configured endpoint
            // replaces the whole URL.
            var port = ConfigurationManager.AppSettings["susannaPort"] ?? "8089";
            var exampleEndpoint = $"net.tcp://127.0.0.1:{port}/SusannaAgent/SusannaAgent";
            var settingsEndpoint = ConfigurationManager.AppSettings["susannaEndpoint"] ?? exampleEndpoint;
            var endpoint = new EndpointAddress(settingsEndpoint);
            // The agent's contract is duplex, so the channel carries this client as its callback.
            this.Factory = new DuplexChannelFactory<ISusannaAgent>(new InstanceContext(this), binding, endpoint);
            this.Agent = this.Factory.CreateChannel();
        }

        public Binding GetBinding()
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var group = config.SectionGroups["system.serviceModel"] as ServiceModelSectionGroup;
            // The named binding is used only when the exe config declares it under netTcpBinding.
            // Otherwise the fallback is a binding with a one-minute send timeout and no transport
            // or message security.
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

        // The diagnostics only ask the agent; what it pushes back to a connected client is not used.
        public void UpdateDeviceState(DeviceState state) { }
        public void WriteLogEntry(LogLevel level, string log) { }
        public void UpdateSignature(object blob) { }
        public void DisplayDCC(string[] whatever) { }
        public void DisplayFileWriteProgress(int total, int written) { }
        public void UpdateDCCPrompt() { }
        public void DisplayOnDeviceSettings(string[] dccInfo) { }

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
                // The channel is reached by casting the proxy, since the channel CreateChannel
                // returns also implements IClientChannel.
                if (this.Agent is IClientChannel channel)
                {
                    // Closing a faulted channel throws, so a faulted channel is aborted instead.
                    if (channel.State == CommunicationState.Faulted)
                    {
                        channel.Abort();
                    }
                    else
                    {
                        channel.Close();
                    }
                }

                // The channel is shut down before the factory that created it.
                if (this.Factory != null)
                {
                    this.Factory.Abort();
                    this.Factory.Close();
                }
            }
        }

        ~SusannaWcfClient()
        {
            // Passing false skips all channel cleanup, because managed objects may already be
            // finalized here.
            Dispose(false);
        }
        #endregion
    }
}
