/*
 * Describes the Figaro XML service: its service name, default exe, event sources, bin map file and
 * a log setting that holds a full log file path. The custom GetLogDirectories splits that path
 * into a folder and a single file pattern. The "EventLogName" setting adds one more event log
 * source after the two defaults.
 */
using PellaRen.RemoteUpdateCore.Commands;
using PellaRen.Common.Configuration;
using PellaRen.Common.Services;
using System;
using System.Configuration;
using System.Collections.Generic;
using System.IO;

namespace PellaRen.RemoteUpdateCore.MiddlewareMetadata
{
    ///<summary>Defines metadata about Freeway Opera/Figaro (XML).</summary>
    public class FccOperaFigaroMetadata : AServiceBasedMiddleware
    {
        public FccOperaFigaroMetadata(IServiceInfo serviceInfo) : base(serviceInfo)
        {
            // No-op constructor
        }

        public override Guid Identifier => CommandParser.OperaFigaro;

        public override string FriendlyName => "FreewayOperaXmlService";

        public override string DefaultServiceExePath => @"%PROGRAMFILES(X86)%\PellaRen\Figaro\FigaroService.exe";

        public override IReadOnlyList<string> ServiceNames => new[] { "FigaroSvc" };

        public override IReadOnlyList<string> DefaultEventLogSourceNames => new[] { "FigaroSvc", "FCCServerSvc" };

        /// <summary>
        /// A non-empty value is appended after "FigaroSvc" and "FCCServerSvc".
        /// </summary>
        public override IReadOnlyList<string> EventLogSourceAppSettingKeys => new[] { "EventLogName" };

        public override string DefaultLogDirectory => @"%PROGRAMDATA%\PellaRen\Figaro\log\FigaroLog";

        /// <summary>
        /// This key holds a full log file path, not just a folder, which is why GetLogDirectories
        /// splits it.
        /// </summary>
        public override string LogDirectoryAppSettingKey => "logFileName";

        public override string DefaultLogFileName => "FigaroLog";

        public override IReadOnlyList<ExtraFile> ExtraFileDefinitions => new[]
        {
            new ExtraFile
            {
                // A configured "binMap" value replaces the whole path; otherwise BinMap.xml
                // resolves beside the service exe.
                AppSettingKey = "binMap",
                FriendlyName = "Bin Map file",
                DefaultPath = "BinMap.xml"
            }
        };

        /// <summary>
        /// Example: the default "...\log\FigaroLog" gives the root "...\log" and one pattern built
        /// from "FigaroLog".
        /// </summary>
        protected override IReadOnlyList<LogDirectoryInfo> GetLogDirectories(KeyValueConfigurationCollection appSettings)
        {
            // Since we're overriding the base GetLogDirectories(), let's make sure we don't get duplicate values (using the file name from app settings)
            string logFullPath = Environment.ExpandEnvironmentVariables(ConfigurationManagerEx.GetRequiredStringSetting(appSettings, LogDirectoryAppSettingKey, DefaultLogDirectory));

            return new[]
            {
                new LogDirectoryInfo
                {
                    LogDirectoryRoot = new FileInfo(logFullPath).DirectoryName,
                    LogFilePatterns =  new[] { RegexUtil.RegexForLogFilename(new FileInfo(logFullPath).Name) }
                }
            };
        }

        /// <summary>
        /// Builds a new instance over the same service info, which runs Initialize again.
        /// </summary>
        public override IMiddlewareMetadata CreateNew() => new FccOperaFigaroMetadata(ServiceInfo);
    }
}
