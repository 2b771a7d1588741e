/*
 * Describes the FCC client service: its service name, default exe, event sources, log location,
 * PAL locations and extra files. The service-based base class resolves these into paths when it is
 * constructed. The lane, server and bin map files can each be found through the service's config
 * settings or fall back to their defaults.
 */
using PellaRen.RemoteUpdateCore.Commands;
using PellaRen.Common.Configuration;
using PellaRen.Common.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace PellaRen.RemoteUpdateCore.MiddlewareMetadata
{
    /// <summary>
    /// Defines some general FCC information.
    /// </summary>
    public class FccClientServiceMetadata : AServiceBasedMiddleware
    {
        /// <summary>
        /// The client service config is primary and AMA-capable and carries four listed app setting
        /// names; the other three files are plain entries.
        /// </summary>
        public override IReadOnlyList<IMiddlewareConfigFile> ConfigFiles { get; } = new MiddlewareConfigFile[]
        {
            new MiddlewareConfigFile("FreeWayClientService.exe.config")
            {
                IsPrimary = true,
                AmaCapable = true,
                PersistAppSettings = new[] { "listenSSLThumbprint", "workstationID", "workstationIdMethod", "workstationIdMethodData" }
            },
            new MiddlewareConfigFile("LaneConfig.xml"),
            new MiddlewareConfigFile("ama.config"),
            new MiddlewareConfigFile("servers.xml")
        };

        public FccClientServiceMetadata(IServiceInfo serviceInfo) : base(serviceInfo)
        {

        }

        public override Guid Identifier => CommandParser.FccClient;

        public override string FriendlyName => "FreewayClientService";

        /// <summary>
        /// The exe path used when no installed FCCClientSvc path is found; the default config file
        /// path is derived from it.
        /// </summary>
        public override string DefaultServiceExePath => @"%PROGRAMFILES(X86)%\PellaRen\Freeway Commerce Connect\FreewayClientService.exe";

        public override IReadOnlyList<string> ServiceNames => new[] { "FCCClientSvc" };

        public override IReadOnlyList<string> DefaultEventLogSourceNames => new[] { "FCCClient", "FCCSvc" };

        /// <summary>
        /// With the "logDir" key, a configured value replaces this folder while the file name stays
        /// "FCC-client" unless configured otherwise.
        /// </summary>
        public override string DefaultLogDirectory => @"%PROGRAMDATA%\PellaRen\Freeway Commerce Connect\log";

        public override string LogDirectoryAppSettingKey => "logDir";

        public override string DefaultLogFileName => "FCC-client";

        /// <summary>
        /// LaneConfig.xml has no key, so it always resolves beside the service exe. A "configURI"
        /// value replaces the servers.xml path entirely. The bin map default is an absolute,
        /// variable-based path, used when "binMapFile" is missing or empty.
        /// </summary>
        public override IReadOnlyList<ExtraFile> ExtraFileDefinitions => new[]
        {
            new ExtraFile
            {
                AppSettingKey = null,
                FriendlyName = "Lane Configuration file",
                DefaultPath = "LaneConfig.xml"
            },
            new ExtraFile
            {
                AppSettingKey = "configURI",
                FriendlyName = "Server Configuration file",
                DefaultPath = "servers.xml"
            },
            new ExtraFile
            {
                AppSettingKey = "binMapFile",
                FriendlyName = "Bin Map file",
                DefaultPath = @"%PROGRAMDATA%\PellaRen\Freeway Commerce Connect\BinMap.DAT"
            }
        };

        public override string DefaultPalProfilePath => @"%PROGRAMDATA%\PellaRen\Freeway Commerce Connect\pal\profile.dat";

        /// <summary>
        /// This key has no "pal." prefix, while the device config key below does.
        /// </summary>
        public override string PalDirectoryAppSettingKey => "deviceProfileLocation";

        public override bool SupportsPal => true;

        public override string PalDefaultDeviceConfigPath => @"%PROGRAMDATA%\PellaRen\Freeway Commerce Connect\device";

        public override string PalDeviceConfigLocationAppSettingKey => "pal.deviceConfigLocation";

        /// <summary>
        /// Builds a new instance over the same service info, which runs Initialize again.
        /// </summary>
        public override IMiddlewareMetadata CreateNew() => new FccClientServiceMetadata(ServiceInfo);
    }
}
