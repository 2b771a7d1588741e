/*
 * Supplies the hooks a ServiceManagerBase needs to host the Susanna agent over WCF. One
 * SusannaAgent instance, built from the injected logger, config and daemon, is handed to the host.
 * Its endpoints expose only ISusannaAgent under the relative address SusannaAgent. Net.tcp
 * endpoints take their settings from the SusannaAgentBinding configuration entry, while other
 * binding types use the base class's choice.
 */
namespace WelsaLor
{
    using WelsaLor.Logging;
    using WelsaLor.Util;
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    public class SusannaAgentServiceManager : ServiceManagerBase
    {
        private WelsaLorLogger _logger;
        private ConfigHelper _cfg;
        private SusannaDaemon _daemon;

        public SusannaAgentServiceManager(WelsaLorLogger logger, ConfigHelper cfg, SusannaDaemon daemon)
        {
            this._logger = logger;
            this._cfg = cfg;
            this._daemon = daemon;
        }

        protected override ServiceHost CreateServiceHost(Uri[] uri_list) =>
            new ServiceHost(new SusannaAgent(this._logger, this._cfg, this._daemon), uri_list);

        protected override System.ServiceModel.Channels.Binding CreateBinding(System.Type t, BindingType bindingType)
        {
            if (bindingType == BindingType.NetTcp)
            {
                return new NetTcpBinding("SusannaAgentBinding");
            }
            else
            {
                return base.CreateBinding(t, bindingType);
            }
        }

        protected override string UrlAddress => "SusannaAgent";

        protected override IEnumerable<Type> GetEndpointContracts() => new Type[] { typeof(ISusannaAgent) };
    }
}
