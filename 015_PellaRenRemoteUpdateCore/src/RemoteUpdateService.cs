/*
 * Hosts the update processor as a .NET hosted service. Start first sets process-wide state:
 * unhandled-exception logging, the storage proxy and the allowed TLS versions. It then logs the
 * application's config file, checks the configured certificate string and reports service start,
 * and only after that creates and starts the processor with the host's token. Stop runs only once,
 * stopping the processor with a bounded wait and then reporting service stop. StartAsync and
 * StopAsync run these synchronous methods on the thread pool.
 */
using PellaRen.RemoteUpdateCore.Configuration;
using PellaRen.Common.Logging.EventLog;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Threading.Tasks;
using System;
using System.Threading;
using PellaRen.Common.Services;
using System.Reflection;
using System.Net;
using PellaRen.RemoteUpdateCore.Ama;
using System.IO;
using System.Xml.Linq;
using PellaRen.Common.PersistedData;
using RemoteUpdateService;
using PellaRen.RemoteUpdateCore.Storage;

namespace PellaRen.RemoteUpdateCore
{
    public class RemoteUpdateService : IHostedService
    {
        private RemoteUpdateProcessor _processor;
        /// <summary>
        /// The longest time Stop waits for the processor loop: 20000 ms, or 20 seconds.
        /// </summary>
        private const int ServiceStopTimeoutInMilliseconds = 20000;

        private readonly ILogger<RemoteUpdateService> _logger;
        private readonly IOptions<RusConfiguration> _rusConfig;
        private readonly IServiceInfo _serviceInfo;
        private readonly IEventLogHandler _eventLogHandler;
        private readonly IAmaEndpoint _amaEndpoint;
        private readonly IPersistedDataFactory<PersistedDataTypes> _persistedDataFactory;

        public RemoteUpdateService(IServiceInfo serviceInfo, ILogger<RemoteUpdateService> logger, IOptions<RusConfiguration> rusConfig,
            IEventLogHandler eventLogHandler, IAmaEndpoint amaEndpoint, IPersistedDataFactory<PersistedDataTypes> persistedDataFactory)
        {
            _serviceInfo = serviceInfo;
            _logger = logger;
            _rusConfig = rusConfig;
            _eventLogHandler = eventLogHandler;
            _amaEndpoint = amaEndpoint;
            _persistedDataFactory = persistedDataFactory;
        }

        /// <summary>
        /// This function is called when the service should start doing its tasks.
        /// It's a good place to start all your monitoring processes.
        /// </summary>
        public void Start(CancellationToken cancelToken)
        {
            // Registered first so that exceptions raised later on any thread are logged through
            // this service's logger.
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler.OnUnhandledException;
            UnhandledExceptionHandler.Logger = _logger;
            var assembly = Assembly.GetEntryAssembly();
            _logger.LogInformation($"Remote Update Service v{assembly.GetName().Version} starting");

            // Must run before the processor is created, because each AzureStorage copies the
            // static proxy when it is made and handlers created earlier would not get it.
            SetRemoteStorageProxy(_rusConfig.Value.StorageProxyUrl);

            // The config file sits next to the entry assembly, named after it plus '.config'. A
            // missing or malformed file makes File.ReadAllText or XDocument.Parse throw, so Start
            // fails before the processor exists.
            var appConfigPath = assembly.Location + ".config";
            var appConfigContent = XDocument.Parse(File.ReadAllText(appConfigPath)).ToString();
            _logger.LogInformation(appConfigContent, "config", appConfigPath);

            _logger.LogInformation("Enforcing Network Security protocols");
            EnforceNetworkSecurityProtocols();

            // If this check throws, the start report is not sent and no processor is created.
            Certificate.AssertValidCertificateString(_rusConfig.Value);

            _amaEndpoint.ReportServiceStart();

            // The host's start token becomes the parent of the processor's linked token.
            _processor = new RemoteUpdateProcessor(_serviceInfo, _logger, _rusConfig, _eventLogHandler, _amaEndpoint, _persistedDataFactory, cancelToken);
            _processor.RunAsync();
        }
        
        readonly object _stopLock = new object();
        private bool _isStopping;

        /// <summary>
        /// This function is called when the service is asked to stop.
        /// It's a good place to clean up all the resources that you have opened.
        /// </summary>
        /// <param name="cancelToken">Almost all async functions require a cancel token. 
        /// This is so that we can cancel functions cleanly before finally 
        /// shutting down our service.</param>
        public void Stop(CancellationToken cancelToken)
        {
            // Only the first call continues. Later or concurrent calls return at once, so the
            // processor is stopped and service stop is reported a single time.
            lock (_stopLock)
            {
                if (_isStopping) return;
                _isStopping = true;
            }
            
            _logger.LogInformation("Service is stopping");
            _processor.Stop(ServiceStopTimeoutInMilliseconds, cancelToken);
            _amaEndpoint.ReportServiceStop();
            _logger.LogInformation("Service stopped");
        }


        public Task StartAsync(CancellationToken cancellationToken) { return Task.Run(() => { Start(cancellationToken); }, cancellationToken); }
        public Task StopAsync(CancellationToken cancellationToken) { return Task.Run(() => { Stop(cancellationToken); }, cancellationToken); }

        private static void EnforceNetworkSecurityProtocols()
        {
            // Clears the SSL 3.0, TLS 1.0 and TLS 1.1 bits, sets TLS 1.2 and keeps any other bits;
            // for example, Tls | Tls11 | Tls12 becomes Tls12.
            ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Ssl3;
            ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Tls;
            ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Tls11;
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        private void SetRemoteStorageProxy(string proxyUrl) 
        {
            // A null or empty URL leaves StorageFactory.ProxyUrl unchanged, while a malformed one
            // makes new Uri throw.
            if (!String.IsNullOrEmpty(proxyUrl)) 
            {
                StorageFactory.ProxyUrl = new Uri(proxyUrl);
            }
        }
    }
}
