using PellaRen.Common.Configuration;
using PellaRen.Common.Services;
using PellaRen.RemoteUpdateCore.Commands;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;

namespace PellaRen.RemoteUpdateCore.MiddlewareMetadata
{
    ///<summary>Abstract class for defining Windows Service middleware.</summary>
    public abstract class AServiceBasedMiddleware : AExeBasedMiddleware
    {
        public abstract IReadOnlyList<string> ServiceNames { get; }

        /// <summary>
        /// The service names are checked before Initialize because GetExePath walks them; an empty
        /// list throws rather than leaving the metadata half-initialised.
        /// </summary>
        public AServiceBasedMiddleware(IServiceInfo serviceInfo) : base(serviceInfo)
        {
            if (ServiceNames == null || ServiceNames.Count == 0)
            {
                throw new InvalidOperationException("At least one service name must be specified when defining service-based middleware metadata.");
            }

            Initialize();
        }

        /// <summary>
        /// Hides the base string StartArgs; code holding the base type sees the base value, which
        /// stays null.
        /// </summary>
        public IReadOnlyList<string> StartArgs { get; private set; }

        protected override KeyValueConfigurationCollection Initialize()
        {
            var appSettings = base.Initialize();

            // The base Initialize has already set its own string StartArgs; this fills the
            // list-typed one used by service start.
            StartArgs = GetStartArgs(appSettings);

            return appSettings;
        }

        internal override string GetExePath()
        {
            string servicePath = null;

            // Find the first service found to determine the
            // service executable for the config path
            foreach (var serviceName in ServiceNames)
            {
                // The first service that reports a non-empty path wins, so ServiceNames order is a
                // preference order.
                servicePath = ServiceInfo?.GetServicePath(serviceName, string.Empty);
                if (!string.IsNullOrEmpty(servicePath))
                {
                    break;
                }
            }

            return Environment.ExpandEnvironmentVariables(string.IsNullOrEmpty(servicePath) ? DefaultServiceExePath : servicePath);
        }

        protected override string GetConfigPath()
        {
            // The config always sits next to the resolved exe, so DefaultConfigFilePath is never
            // used here.
            return GetExePath() + ".config";
        }

        /// <summary>
        /// Starts the service name for the implemented middleware
        /// </summary>
        public override bool Start(ILogger logger)
        {
            return StartOrStop(logger, (info, name) => info.StartService(logger, name, StartArgs));
        }

        /// <summary>
        /// Stops the service name for the implemented middleware
        /// </summary>
        public override bool Stop(ILogger logger)
        {
            return StartOrStop(logger, (info, name) => info.StopService(logger, name));
        }

        protected virtual IReadOnlyList<string> GetStartArgs(KeyValueConfigurationCollection appSettings)
        {
            return null;
        }

        private bool StartOrStop(ILogger logger, Action<IServiceInfo, string> action)
        {
            // Shortcut out if nothing to act upon
            if (ServiceInfo == null)
            {
                logger.LogWarning($"Could not start/stop middleware. An instance of {typeof(IServiceInfo)} was not provided; OS-specific operations cannot be performed.");
                return false;
            }

            // Determine the service that exists
            foreach (string serviceName in ServiceNames)
            {
                // Only the first existing service is acted on, even when several listed services
                // are installed.
                if (ServiceInfo.ExistsService(logger, serviceName))
                {
                    // Attempt to act on it. This may provide no exception because the call is done asynchronously...
                    action(ServiceInfo, serviceName);
                    return true;
                }
            }

            logger.LogWarning(string.Format(CultureInfo.InvariantCulture, "Could not start/stop middleware. A service with a supported service name could not be found. Expected one of: {0}", string.Join(", ", ServiceNames)));
            return false;
        }
    }
}
