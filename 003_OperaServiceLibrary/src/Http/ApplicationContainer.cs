using System;
using System.IO;
using Atlas.Http;
using MsrLib.Logging;
using MsrLib.Server;
using OperaServiceLibrary.Http.Legacy;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.Http
{
    /// <summary>
    /// The request router of the HTTPS host. Its applications come from the HttpsConfig XML named by
    /// the httpsConfigFile setting (default HttpsConfig.xml beside the exe): each Application
    /// element's Type is created once and serves every Uri it lists and the paths below them.
    /// </summary>
    public class ApplicationContainer : IHttpEndpoint
    {
        private readonly HttpRequestRouter _router = new HttpRequestRouter();

        public ApplicationContainer(Logger logger)
        {
            var file = ConfigurationManagerEx.GetStringSetting("httpsConfigFile", "HttpsConfig.xml");
            if (!Path.IsPathRooted(file))
                file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);

            HttpServerConfig config = Util.LoadLegacyConfig(new StreamReader(file));
            foreach (var app in config.Applications)
            {
                var endpoint = (IHttpEndpoint)Activator.CreateInstance(Type.GetType(app.HandlerType, true), true);
                if (endpoint is FigaroHttpEndpointBase figaroEndpoint)
                    figaroEndpoint.Logger = logger;
                _router.AddEndpoint(app.Path, app.MatchMode, endpoint);
                logger.LogMessage(MsrLogLevel.Info, "HTTPS application {0} serves {1}", app.HandlerType, app.Path);
            }
        }

        public void ProcessRequest(SimpleHttpContext httpctx)
        {
            _router.ProcessRequest(httpctx);
        }
    }
}
