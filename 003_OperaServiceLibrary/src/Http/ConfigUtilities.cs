using System.Net;
using Atlas.Http;
using MsrLib.Logging;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.Http
{
    /// <summary>
    /// The HTTPS host settings of the FCC server, read from the exe.config: SSLPort with the
    /// certificate of sslCertificateThumbprint on listenAddress (empty: every interface), the SSL
    /// protocols of DefaultSSLProtocol (TLS 1.2 always), and httpServer.logAllRequests.
    /// </summary>
    internal static class ConfigUtilities
    {
        public static HostConfig GetConfigurationFromAppConfig(Logger logger)
        {
            var listenAddress = ConfigurationManagerEx.GetStringSetting("listenAddress", "");
            var config = new HostConfig
            {
                FCCSslPort = ConfigurationManagerEx.GetIntSetting("SSLPort", 0),
                FCCSslCertificate = ConfigurationManagerEx.GetStringSetting("sslCertificateThumbprint", ""),
                JsonListenAddress = string.IsNullOrEmpty(listenAddress) ? IPAddress.Any : IPAddress.Parse(listenAddress),
                SecurityProtocol = HttpUtil.GetDefaultSSLProtocols(),
                LogAllRequests = ConfigurationManagerEx.GetBooleanSetting("httpServer.logAllRequests", false)
            };
            logger.LogMessage(MsrLogLevel.Info, "HTTPS host: port {0}, protocols {1}", config.FCCSslPort, config.SecurityProtocol);
            return config;
        }
    }
}
