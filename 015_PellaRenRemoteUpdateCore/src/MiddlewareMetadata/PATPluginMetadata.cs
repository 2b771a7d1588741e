using PellaRen.RemoteUpdateCore.Commands;
using PellaRen.Common.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;

namespace PellaRen.RemoteUpdateCore.MiddlewareMetadata
{
    /// <summary>
    /// Metadata for the PAT plug-in, an extra component of Antonio and Crowley. It is a library in
    /// the HPos integration folder (the Martin install folder when one is persisted) that runs
    /// inside its host, so it has no process of its own to start or stop.
    /// </summary>
    public class PATPluginMetadata : AExeBasedMiddleware
    {
        public PATPluginMetadata(IServiceInfo serviceInfo, MartinConfiguration martinConfiguration)
            : base(serviceInfo)
        {
            this.MartinConfiguration = martinConfiguration;

            this.Initialize();
        }

        public override Guid Identifier => CommandParser.PATPlugin;

        public override string FriendlyName => "PATPlugin";

        public override string DefaultServiceExePath => @"C:\PellaRen\HPosIntegration\PATPlugin.dll";

        public override IReadOnlyList<string> DefaultEventLogSourceNames => new[] { "PATPlugin" };

        public override string DefaultLogDirectory => @"C:\PellaRen\HPosIntegration\LogFiles";

        public override string LogDirectoryAppSettingKey => "logDir";

        public override string DefaultLogFileName => "PATPlugin";

        public override IReadOnlyList<IMiddlewareConfigFile> ConfigFiles { get; } = new MiddlewareConfigFile[]
        {
            new MiddlewareConfigFile("PATPlugin.dll.config")
            {
                IsPrimary = true
            }
        };

        protected MartinConfiguration MartinConfiguration { get; }

        public override IMiddlewareMetadata CreateNew() => new PATPluginMetadata(ServiceInfo, MartinConfiguration);

        /// <summary>
        /// The plug-in runs inside its host, which is started and stopped on its own.
        /// </summary>
        public override bool Start(ILogger logger) => true;

        public override bool Stop(ILogger logger) => true;

        internal override string GetExePath()
        {
            var installDir = this.MartinConfiguration?.InstallDir;
            return string.IsNullOrEmpty(installDir)
                ? this.DefaultServiceExePath
                : Path.Combine(installDir, new FileInfo(this.DefaultServiceExePath).Name);
        }

        protected override string GetConfigPath() => null;
    }
}
