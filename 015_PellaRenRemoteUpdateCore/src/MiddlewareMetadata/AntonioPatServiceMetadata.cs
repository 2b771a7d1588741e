/*
 * Supplies fixed Antonio service metadata to the service-based base class: the service name,
 * default exe, log and PAL paths, a bin map extra file and the config file list. The base
 * constructor runs Initialize before this constructor body. That works here because every override
 * is a constant expression, and the property initializer for ConfigFiles runs before the base
 * constructor.
 */
using PellaRen.RemoteUpdateCore.Commands;
using PellaRen.Common.Configuration;
using PellaRen.Common.Services;
using System;
using System.Collections.Generic;

namespace PellaRen.RemoteUpdateCore.MiddlewareMetadata
{
    ///<summary>Defines Atlas 3.0 (".Net") Antonio metadata.</summary>
    public class AntonioPatServiceMetadata : AServiceBasedMiddleware
    {
        /// <summary>
        /// The service config is flagged as primary and AMA-capable; ama.config and Binmap.xml are
        /// listed as plain files.
        /// </summary>
        public override IReadOnlyList<IMiddlewareConfigFile> ConfigFiles { get; } = new MiddlewareConfigFile[]
        {
            new MiddlewareConfigFile("AntonioService.exe.config")
            {
                IsPrimary = true,
                AmaCapable = true
            },
            new MiddlewareConfigFile("ama.config"),
            new MiddlewareConfigFile("Binmap.xml")
        };

        public AntonioPatServiceMetadata(IServiceInfo serviceInfo) : base(serviceInfo)
        {
            // No-op constructor
        }

        public override Guid Identifier => CommandParser.Antonio;

        public override string FriendlyName => "AntonioService";

        /// <summary>
        /// Used when no installed service path is found, and also as the base of
        /// DefaultConfigFilePath.
        /// </summary>
        public override string DefaultServiceExePath => @"%PROGRAMFILES(X86)%\PellaRen\Atlas\Antonio\AntonioService.exe";

        public override IReadOnlyList<string> ServiceNames => new[] { "AntonioSvc" };

        public override IReadOnlyList<string> DefaultEventLogSourceNames => new[] { "AntonioSvc" };

        public override string DefaultLogDirectory => @"%PROGRAMDATA%\PellaRen\Atlas\LogFiles";

        public override string LogDirectoryAppSettingKey => "logDir";

        /// <summary>
        /// A file name prefix that the base class turns into a log file pattern, for files starting
        /// with "Antonio-".
        /// </summary>
        public override string DefaultLogFileName => "Antonio-";

        /// <summary>
        /// The default file name has no braces, so PalFilter stays "profile.dat" unless the config
        /// names another profile.
        /// </summary>
        public override string DefaultPalProfilePath => @"%PROGRAMDATA%\PellaRen\Atlas\pal\profile.dat";

        public override string PalDirectoryAppSettingKey => "pal.deviceProfileLocation";

        public override bool SupportsPal => true;

        public override string PalDefaultDeviceConfigPath => @"%PROGRAMDATA%\PellaRen\Atlas\device";

        public override string PalDeviceConfigLocationAppSettingKey => "pal.deviceConfigLocation";

        public override IReadOnlyList<Middleware> ExtraMiddlewareComponents => new[] { Middleware.PATPlugin };

        /// <summary>
        /// Has no app setting key and a relative path, so it always resolves to BinMap.xml beside
        /// the resolved service exe.
        /// </summary>
        public override IReadOnlyList<ExtraFile> ExtraFileDefinitions => new[]
        {
            new ExtraFile
            {
                AppSettingKey = null,
                FriendlyName = "Bin Map file",
                DefaultPath = @"BinMap.xml"
            }
        };

        public override IMiddlewareMetadata CreateNew() => new AntonioPatServiceMetadata(ServiceInfo);
    }
}
