/*
 * Windows service host that starts and stops the daemon, hosts an optional WCF endpoint, and
 * routes custom control codes to forced write checks. StartService and StopService do the work,
 * called either by the service control manager through OnStart and OnStop or by SimulateStart for
 * console runs. One logger created in the constructor is shared by the daemon, the WCF manager and
 * the fault behavior. The DMP client singleton is also assigned in the constructor, before either
 * start path runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using MsrLib.Logging;
using WelsaLor;
using WelsaLor.Logging;
using WelsaLor.SynolixPal;
using WelsaLor.TOR;
using WelsaLor.Util;
using WelsaLor.Utilities;

namespace FreewaySusannaService
{
    [DesignerCategory("")]
    public class SusannaSvc : ServiceBase
    {
        /// <summary>
        /// Created and started in StartService, stopped in StopService.
        /// </summary>
        private SusannaDaemon susanna;

        private WelsaLorLogger log;
        /// <summary>
        /// Set only when a SusannaAgentBase address is configured and enableHostedWCF is true;
        /// otherwise stays null.
        /// </summary>
        private SusannaAgentServiceManager sus;

        /// <summary>
        /// The logger is verbose and named "client"; it is handed to the DMP client singleton so
        /// startup and shutdown notifications share it.
        /// </summary>
        public SusannaSvc()
        {
            InitializeComponent();

            CanHandleSessionChangeEvent = true;

            log = new WelsaLorLogger("client", MsrLib.Logging.MsrLogLevel.Verbose, true);

            WelsaLor.SusannaDmpClient.Instance = new WelsaLor.SusannaDmpClient(log);
        }

        public WelsaLorLogger ServiceLogger { get { return log; } }

        /// <summary>
        /// Runs the service in the foreground: it blocks on _stopEvent until SimulateStop sets it
        /// from another thread, then stops. The console logger is attached before StartService so
        /// startup messages also reach the console.
        /// </summary>
        public void SimulateStart(string[] args)
        {
            log.ConsoleLogger = new DebugConsoleLogger();

            _stopEvent = new ManualResetEvent(false);

            StartService(args);

            _stopEvent.WaitOne();

            StopService();
        }

        public void SimulateStop()
        {
            if (_stopEvent != null)
            {
                _stopEvent.Set();
            }
        }

        /// <summary>
        /// Failures are reported to the unhandled exception receiver and logged before being
        /// rethrown.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                StartService(args);
            }
            catch (Exception e)
            {
                UnhandledExceptionReceiver.OnUnhandledException(e);

                LogMessage(MsrLogLevel.Error, "Unhandled exception while starting service: {0}", e);

                // Re-throwing this exception is important, so that Windows will know about the failure
                // (and the exception event still gets logged, so it will be visible in the logs either way)
                throw;
            }
        }

        protected override void OnStop()
        {
            StopService();
        }

        protected override void OnCustomCommand(int command)
        {
            base.OnCustomCommand(command);

            // Windows passes custom codes from 128 to 255; 130, 131 and 132 map to
            // allowServiceInterruption true, false and null, and unknown codes are ignored.
            switch (command)
            {
                case 130:
                    DoForceWrite(true);
                    break;
                case 131:
                    DoForceWrite(false);
                    break;
                case 132:
                    // Passes a null value for allowServiceInterruption.
                    DoForceWrite(null);
                    break;
                case 255: // Undocumented test mode... use at your own risk!
                    CrashTest();
                    break;
            }
        }

        /// <summary>
        /// Does nothing but log at debug level when the PAL manager singleton is null, which lets a
        /// control code arrive before or after the manager exists.
        /// </summary>
        private void DoForceWrite(bool? allowServiceInterruption)
        {
            var pal = SusannaPalManager.Instance;
            if (pal == null)
            {
                LogMessage(MsrLogLevel.Debug, "Ignoring force-write request because the PAL manager is not active");
                return;
            }

            pal.ForceCheckNow(allowServiceInterruption, null, "service control message");
        }

        private void CrashTest()
        {
            // The process is meant to end after the sleep, so this message is the last thing
            // logged.
            LogMessage(MsrLogLevel.Debug, "Performing crash test in 5 seconds...");

            Thread.Sleep(5000);

            Marshal.ReadIntPtr(new IntPtr(-1));
        }

        private object GetServiceVersion()
        {
            // GetEntryAssembly returns null when the process was not started from a managed
            // executable, so the calling assembly is used instead.
            var asm = Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly();
            return asm.GetName().Version;
        }

        /// <summary>
        /// Any read failure is logged as a warning rather than thrown, so a missing file does not
        /// block startup.
        /// </summary>
        private void LogConfigFile(string filename)
        {
            try
            {
                LogMessage(
                    MsrLogLevel.Verbose,
                    "Contents of {0}:" + Environment.NewLine + "{1}",
                    filename,
                    File.ReadAllText(filename));
            }
            catch (Exception e)
            {
                LogMessage(MsrLogLevel.Warning, "Cannot dump contents of {0}: {1}", filename, e);
            }
        }

        private void LogConfiguration()
        {
            // We log the contents of our config file, and also the contents of any other files
            // that its sections are loaded from.
            try
            {
                var cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                // Case-insensitive so the same file path in different casing is logged once; Add
                // returns false for files already dumped.
                var filesDone = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
                filesDone.Add(cfg.FilePath);

                LogConfigFile(cfg.FilePath);
                var outer = cfg.Sections;

                for (int i = 0; i < outer.Count; ++i)
                {
                    var sect = outer[i];
                    // Sections without a source file are defined inline in the main config, which
                    // has already been logged.
                    if (sect == null || sect.ElementInformation.Source == null)
                    {
                        continue;
                    }

                    if (filesDone.Add(sect.ElementInformation.Source))
                    {
                        LogConfigFile(sect.ElementInformation.Source);
                    }
                }
            }
            catch (Exception e)
            {
                LogMessage(MsrLogLevel.Warning, "Cannot dump configuration data: {0}", e);
            }
        }

        /// <summary>
        /// Order matters: configuration is dumped and the culture set before the daemon starts, and
        /// the WCF host is built only after the daemon, which it is given.
        /// </summary>
        private void StartService(string[] args)
        {
            LogMessage(MsrLogLevel.Debug, "Service v{0} starting.  Arguments: \"{1}\"", GetServiceVersion(), string.Join(" ", args));

            var settings = ConfigurationManager.AppSettings;

            LogConfiguration();

            var baseCulStr = ConfigurationManagerEx.GetStringSetting("baseCulture", "");
            if (!string.IsNullOrWhiteSpace(baseCulStr))
            {
                // Passing false ignores user overrides of the culture's formats; only the current
                // thread is affected.
                Thread.CurrentThread.CurrentCulture = new CultureInfo(baseCulStr, false);
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(baseCulStr, false);
            }

            susanna = new WelsaLor.SusannaDaemon(log, settings);
            susanna.Start();
            var configHelp = new ConfigHelper(new NameValueCollectionConfigProvider(settings));
            var susannaAgentBase = configHelp.GetStringSetting("SusannaAgentBase");
            // Hosting needs both the base address and enableHostedWCF, which defaults to false.
            if (susannaAgentBase != null)
            {
                if (configHelp.GetBoolSetting("enableHostedWCF", false))
                {
                    sus = new SusannaAgentServiceManager(log, configHelp, susanna);
                    // The handler is attached before Start so it is in place when the host is
                    // created and can add the fault behavior.
                    sus.ServiceHostCreated += new EventHandler(sus_ServiceHostCreated);
                    sus.Start(new Uri[] { new Uri(susannaAgentBase) });
                }
            }

            // The TOR queue is created after the daemon and WCF host start; StopService disposes
            // it first.
            TORQueue.CreateInstance(log);
            SusannaDmpClient.Instance.SendStartupNotification(
                string.Join(" ", args),
                configHelp);
        }

        /// <summary>
        /// Returns null for an empty dictionary. Example: {"a&amp;b": "80"} gives
        /// &lt;FigaroServers&gt;&lt;FigaroServer server="a&amp;amp;b" port="80"
        /// /&gt;&lt;/FigaroServers&gt;, since both values are XML-escaped.
        /// </summary>
        private string DictionaryToXml(Dictionary<string, string> dictionary)
        {
            if (dictionary.Count == 0)
            {
                return null;
            }

            var builder = new StringBuilder();
            builder.Append("<FigaroServers>");
            foreach (var server in dictionary.Keys)
            {
                var escapedServer = SecurityElement.Escape(server);
                var escapedPort = SecurityElement.Escape(dictionary[server]);
                builder.Append(string.Format("<FigaroServer server=\"{0}\" port=\"{1}\" />", escapedServer, escapedPort));
            }
            builder.Append("</FigaroServers>");
            return builder.ToString();
        }

        void sus_ServiceHostCreated(object sender, EventArgs e)
        {
            LogMessage(MsrLogLevel.Debug, "Starting {0}", sender.ToString());
            // Installs the error handler on the new host so unhandled WCF exceptions reach this
            // service's log.
            sus.ServiceHost.Description.Behaviors.Add(new FaultProviderBehavior(this));
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            // Session changes are passed on because CanHandleSessionChangeEvent was enabled in the
            // constructor.
            TerminalConfigFileWatcher.HandleSessionChangeEvent(changeDescription);
        }

        /// <summary>
        /// Reverses start-up: queue disposal, daemon stop, then shutdown notification.
        /// </summary>
        public void StopService()
        {
            TORQueue.Instance.Dispose();

            LogMessage(MsrLogLevel.Debug, "Service stopping...");

            susanna.Stop();

            SusannaDmpClient.Instance?.SendShutdownNotification();

            LogMessage(MsrLogLevel.Debug, "Service stopped.");
        }

        private void LogMessage(MsrLogLevel level, string message)
        {
            log.LogMessage(level, message);
        }

        private void LogMessage(MsrLogLevel level, string format, params object[] args)
        {
            log.LogMessage(level, format, args);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "FCCSvc";
        }

        /// <summary>
        /// Replaced with a fresh unset event by SimulateStart; set only by SimulateStop.
        /// </summary>
        private ManualResetEvent _stopEvent = new ManualResetEvent(false);

        /// <summary>
        /// WCF behavior that registers itself as the error handler on every channel dispatcher of
        /// the host and logs unhandled service exceptions through the owning service.
        /// </summary>
        private class FaultProviderBehavior : IServiceBehavior, IErrorHandler
        {
            private readonly SusannaSvc _owner;
            public FaultProviderBehavior(SusannaSvc owner)
            {
                _owner = owner;
            }

            public void AddBindingParameters(
              ServiceDescription serviceDescription,
              ServiceHostBase serviceHostBase,
              System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints,
              BindingParameterCollection bindingParameters)
            {
            }

            public void ApplyDispatchBehavior(
              ServiceDescription serviceDescription,
              ServiceHostBase serviceHostBase)
            {
                foreach (ChannelDispatcherBase cdb in serviceHostBase.ChannelDispatchers)
                {
                    ChannelDispatcher cd = cdb as ChannelDispatcher;
                    cd.ErrorHandlers.Add(this);
                }
            }

            public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
            {
            }

            #region IErrorHandler Members

            public bool HandleError(Exception error)
            {
                _owner.LogMessage(MsrLogLevel.Warning, "Unhandled exception in WCF service: {0}", error);
                // Returning true tells WCF the error was handled, so the session and instance
                // context are not aborted.
                return true;
            }

            /// <summary>
            /// Left empty, so WCF builds its default fault for the client.
            /// </summary>
            public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
            {
            }

            #endregion IErrorHandler Members
        }

        #endregion Component Designer generated code
    }
}
