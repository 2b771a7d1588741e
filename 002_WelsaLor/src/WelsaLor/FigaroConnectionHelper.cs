using System.Collections.Generic;
using MsrLib.Logging;
using WelsaLor.DataChannels;
using WelsaLor.Logging;
using WelsaLor.Util;

namespace WelsaLor
{
    /// <summary>
    /// Keeps one outbound data channel open to each configured Figaro server for one workstation
    /// (and lane). The servers come from the XML document at "configURI" when one is set, else
    /// from the "server.hostname" and "server.port" lists.
    /// </summary>
    public class FigaroConnectionHelper
    {
        private readonly Dictionary<string, string> _parameters;
        private readonly List<SusannaDataChannel> _channels = new List<SusannaDataChannel>();

        public FigaroConnectionHelper(ConfigHelper cfg, WelsaLorLogger logger, IRequestDispatcher dispatcher, Dictionary<string, string> parameters)
        {
            _parameters = parameters;
            foreach (FigaroServer server in GetFigaroConnectionInfo(cfg, logger))
            {
                var channel = new SusannaDataChannel(cfg, logger, dispatcher, parameters)
                {
                    Host = server.Address,
                    Port = server.Port,
                    UseTls = server.Tls,
                    TlsCertificateHostname = string.IsNullOrEmpty(server.TlsHostname) ? null : server.TlsHostname,
                    Name = "SusannaDataChannel(" + server.Address + ":" + server.Port + ")",
                };
                _channels.Add(channel);
                channel.Start();
            }
        }

        /// <summary>
        /// True when these channels serve the given workstation ID.
        /// </summary>
        public bool HasConnection(string workstationId)
        {
            string ownId;
            return _parameters.TryGetValue("workstationId", out ownId)
                && VirtualWorkstationMap.WorkstationIdComparer.Equals(ownId, workstationId);
        }

        public void CloseDataChannels()
        {
            foreach (var channel in _channels)
                channel.Close();
        }

        public static IEnumerable<FigaroServer> GetFigaroConnectionInfo(ConfigHelper cfg, IMsrLogger logger)
        {
            var helper = new SusannaClientConfigHelper(cfg, logger as WelsaLorLogger);
            FigaroServer[] remote = helper.getRemoteSettings();
            if (remote != null && remote.Length > 0)
                return remote;
            return helper.getLocalSettings();
        }
    }
}
