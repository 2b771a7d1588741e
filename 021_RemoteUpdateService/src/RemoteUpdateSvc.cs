/*
 * Windows service that runs a core hosted service inside a generic .NET host. Start builds the
 * host with configuration from RusConfigurationProvider, file logging plus event-log entries for
 * critical messages, and the DI registrations, then lets it run in the background. OnStop cancels
 * the shared token and waits for the host task. A host failure after launch is logged, dumped and
 * ends the process with code 1, while a failure during launch is rethrown. The Simulate methods
 * let Program drive the same start and stop path from a console.
 */
using PellaRen.AssetManagement.Client;
using PellaRen.Common.Logging.EventLog;
using PellaRen.Common.Logging.File;
using PellaRen.RemoteUpdateCore;
using PellaRen.RemoteUpdateCore.Ama;
using PellaRen.RemoteUpdateCore.Configuration;
using PellaRen.RemoteUpdateCore.Models;
using PellaRen.Windows;
using PellaRen.Windows.Services;
using PellaRen.Windows.Logging.EventLog;
using PellaRen.Windows.Registry;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;
using System;
using System.Configuration;
using ConfigurationManager = System.Configuration.ConfigurationManager;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;

namespace RemoteUpdateService
{
    public class RemoteUpdateSvc : ServiceBase
    {
        internal const string Name = "FPRemoteUpdateSvc";
        internal const string DisplayName = "PellaRen Remote Update Service";
        internal const string Description = "Securely allows remote updates to PellaRen firmware and software.";
        internal const ServiceAccount Account = ServiceAccount.LocalSystem;
        internal const bool StartOnInstall = true;
        /// <summary>
        /// Shared between Start and OnStop: cancelling it is what makes RunAsync stop the host.
        /// </summary>
        private readonly CancellationTokenSource _cancelToken = new CancellationTokenSource();
        /// <summary>
        /// Task returned by RunAsync; null until Start gets past Build, hence the null-conditional
        /// wait in OnStop.
        /// </summary>
        private System.Threading.Tasks.Task _host;

        public RemoteUpdateSvc()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.ServiceName = Name;
        }

        /// <summary>
        /// Exposes the protected OnStart so console mode runs exactly the service's start path.
        /// </summary>
        public void SimulateStart(string[] args)
        {
            OnStart(args);
        }

        public void SimulateStop()
        {
            OnStop();
        }

        protected override void OnStart(string[] args)
        {
            Start(args);
        }

        public void Start(string[] args)
        {
            // Writes straight to the event log under the service name, independent of the host, so
            // launch failures and later host faults are still recorded.
            var defaultLogger = new EventLogLoggerProvider(new EventLogSettings
            {
                SourceName = Name
            }).CreateLogger(Name);

            try
            {
                // A missing or unrecognised value, e.g. "Verbose", logs a warning and falls back
                // to Information; "Debug" parses to Debug, and numeric strings also parse.
                if (!Enum.TryParse(ConfigurationManager.AppSettings["LogThreshold"], out LogLevel logThreshold))
                {
                    defaultLogger.LogWarning("Failed to deserialize [{0}] value [{1}]; proceeding with default value [{2}]",
                        "LogThreshold", ConfigurationManager.AppSettings["LogThreshold"], LogLevel.Information);
                    logThreshold = LogLevel.Information;
                }

                // RunAsync is not awaited, so OnStart returns promptly while the host keeps
                // running until the token is cancelled.
                _host = new HostBuilder()
                    .ConfigureAppConfiguration((hostingContext, config) =>
                    {
                        config.Add(new RusConfigurationProvider());
                    })
                    .ConfigureLogging((hostContext, logging) =>
                    {
                        logging.SetMinimumLevel(logThreshold);
                        logging.Services.AddSingleton<ILoggerProvider, LogFileProvider<RusConfiguration>>();
                        // The file logger reads its settings from the same configuration, bound to
                        // RusConfiguration here as well as in ConfigureServices.
                        logging.Services.Configure<RusConfiguration>(hostContext.Configuration);

                        // Only Critical entries reach the event log; everything at or above the
                        // threshold still goes to the file provider.
                        logging.AddEventLog(new EventLogSettings
                        {
                            SourceName = Name,
                            Filter = (s, lvl) => lvl == LogLevel.Critical
                        });
                    })
                    .ConfigureServices((hostContext, services) =>
                    {
                        services.Configure<HostOptions>(opts => opts.ShutdownTimeout = TimeSpan.FromSeconds(30));
                        services.AddOptions();
                        services.Configure<RusConfiguration>(hostContext.Configuration);

                        services.AddSingleton<PellaRen.Common.PersistedData.IPersistedDataFactory<PersistedDataTypes>, RegistryService>();
                        services.AddSingleton<PellaRen.Common.Services.IServiceInfo, WindowsServiceInfo>();
                        services.AddSingleton<IEventLogHandler, WindowsEventLogHandler>();
                        services.AddSingleton<IAmaEndpoint, RusAssetManagementClient>();
                        // The host starts this hosted service; the singletons above are what the
                        // container can inject, e.g. IAmaEndpoint resolves to
                        // RusAssetManagementClient.
                        services.AddSingleton<IHostedService, PellaRen.RemoteUpdateCore.RemoteUpdateService>();
                    })
                    .Build()
                    .RunAsync(_cancelToken.Token);
                // OnlyOnFaulted means a normal finish or cancellation after OnStop does not
                // trigger this; t.Exception is the AggregateException of the fault.
                _host.ContinueWith(t =>
                {
                    // A failure after startup ends the process so the recovery actions apply.
                    defaultLogger.LogCritical(t.Exception, "A critical failure was encountered running the service.");
                    CrashDumpGenerator.CreateDumpFile();
                    Environment.Exit(1);
                }, TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                // Covers only synchronous failures while building or launching the host;
                // rethrowing makes the start fail instead of leaving a service without a host.
                defaultLogger.LogCritical(ex, "A critical failure was encountered launching the service.");
                CrashDumpGenerator.CreateDumpFile();
                throw;
            }
        }

        /// <summary>
        /// Routes system shutdown through the same cancel-and-wait as OnStop before the base
        /// handler runs.
        /// </summary>
        protected override void OnShutdown()
        {
            OnStop();
            base.OnShutdown();
        }

        protected override void OnStop()
        {
            try
            {
                _cancelToken.Cancel();
                // The host stops its hosted services (and reports the stop) within its
                // ShutdownTimeout; waiting keeps the process up until then.
                _host?.Wait();
                base.OnStop();
            }
            catch
            {
                // Any exception here, e.g. from waiting on a faulted host, is swallowed after the
                // dump, so base.OnStop is skipped in that case.
                CrashDumpGenerator.CreateDumpFile();
            }
        }
    }
}
