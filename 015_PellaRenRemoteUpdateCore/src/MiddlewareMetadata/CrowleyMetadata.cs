/*
 * Builds on the FCC server metadata with listener-specific service names, event sources and extra
 * files, and with log locations that include Aloha folders. Extra files combine two config-driven
 * files with one PellaRen*.mft manifest entry per possible Aloha installers folder. Log
 * directories hold the listener log, read as a full file path, followed by one debout entry per
 * Aloha log folder. The Aloha folders come from the %LOCALDIR% variable when it is set, and from
 * two fixed roots otherwise.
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
    public class CrowleyMetadata : FccServerServiceMetadata
    {
        /// <summary>
        /// The primary service config lists app settings and an XPath alongside the file;
        /// ama.config and binmap.xml are plain entries.
        /// </summary>
        public override IReadOnlyList<IMiddlewareConfigFile> ConfigFiles { get; } = new MiddlewareConfigFile[]
        {
            new MiddlewareConfigFile("FreewayServerService.exe.config")
            {
                IsPrimary = true,
                AmaCapable = true,
                PersistAppSettings = new[] { "islPort", "HTTPSFCCPort", "httpProxyPort", "proxyServerDestinations", "FCCSSLThumbprint", "sslCertificateThumbprint" },
                PersistXPaths = new[] { "configuration/connectionStrings" }
            },
            new MiddlewareConfigFile("ama.config"),
            new MiddlewareConfigFile("binmap.xml")
        };

        public CrowleyMetadata(IServiceInfo serviceInfo) : base(serviceInfo)
        {
            // No-op constructor
        }

        public override Guid Identifier => CommandParser.Crowley;

        public override string FriendlyName => "CrowleyService";

        /// <summary>
        /// The service-based base class tries names in this order, so FCCListenerSvc is used before
        /// FCCServerSvc when both exist.
        /// </summary>
        public override IReadOnlyList<string> ServiceNames => new[] { "FCCListenerSvc", "FCCServerSvc" };

        public override IReadOnlyList<string> DefaultEventLogSourceNames =>
            new[] { "FigaroSvc", "FCCServerSvc", "PellaRen FCC Integrated Listener Service" };

        public override string DefaultLogDirectory => @"%PROGRAMDATA%\PellaRen\Freeway Commerce Connect\log\FCC-integrated-listener";

        /// <summary>
        /// Compared case-insensitively with the configured log name, so the old file pattern is
        /// added only when it differs.
        /// </summary>
        private string LegacyLogFileName => @"FCC-server";

        /// <summary>
        /// Built anew on each access, because the Aloha folders depend on the current environment.
        /// </summary>
        public override IReadOnlyList<ExtraFile> ExtraFileDefinitions
        {
            get
            {
                var extraFiles = new List<ExtraFile>
                {
                    new ExtraFile()
                    {
                        // The setting holds only a folder, e.g. "D:\Shared" gives
                        // "D:\Shared\fp.config.remote".
                        AppSettingKey = "sharedFiles.rootPath",
                        AppSettingPathOnly = true,
                        FriendlyName = "Remote config file",
                        DefaultPath = "fp.config.remote"
                    },
                    new ExtraFile()
                    {
                        AppSettingKey = "binMap",
                        FriendlyName = "Binmap file",
                        DefaultPath = "binmap.xml"
                    }
                };

                // Look for any PellaRen*.mft manifest in each possible Aloha installers folder
                foreach (var folder in AlohaMetadataInfo.GetAlohaInstallersFolders())
                {
                    // The default path is rooted, so it is kept as it stands rather than being
                    // placed under the service directory, and the wildcard stays in the returned
                    // path.
                    extraFiles.Add(new ExtraFile
                    {
                        AppSettingKey = null,
                        FriendlyName = "Pellaren RAL manifest",
                        DefaultPath = Path.Combine(folder, "PellaRen*.mft")
                    });
                }

                return extraFiles.ToArray();
            }
        }

        public override IReadOnlyList<Middleware> ExtraMiddlewareComponents => new[] { Middleware.PATPlugin };

        public override IMiddlewareMetadata CreateNew() => new CrowleyMetadata(ServiceInfo);

        /// <summary>
        /// The log setting is read as a full file path. The default
        /// "...\log\FCC-integrated-listener" gives the root "...\log" and the file name
        /// "FCC-integrated-listener".
        /// </summary>
        protected override IReadOnlyList<LogDirectoryInfo> GetLogDirectories(KeyValueConfigurationCollection appSettings)
        {
            // Since we're overriding the base GetLogDirectories(), let's make sure we don't get duplicate values (using the file name from app settings)
            string logFullPath = Environment.ExpandEnvironmentVariables(
                ConfigurationManagerEx.GetRequiredStringSetting(
                    appSettings,
                    LogDirectoryAppSettingKey,
                    DefaultLogDirectory));

            // DirectoryName takes the parent folder, so the final path segment is never used as a
            // directory.
            LogDirectoryInfo applicationLogInfo = new LogDirectoryInfo
            {
                LogDirectoryRoot = new FileInfo(logFullPath).DirectoryName
            };

            var logFilePatterns = new List<string>();

            string primaryLogFileName = new FileInfo(logFullPath).Name;

            logFilePatterns.Add(RegexUtil.RegexForLogFilename(primaryLogFileName));

            // Example: with the default name, the patterns are "FCC-integrated-listener" then
            // "FCC-server"; with a configured "fcc-server", only one pattern is added.
            if (!primaryLogFileName.Equals(LegacyLogFileName, StringComparison.InvariantCultureIgnoreCase))
            {
                logFilePatterns.Add(RegexUtil.RegexForLogFilename(LegacyLogFileName));
            }

            applicationLogInfo.LogFilePatterns = logFilePatterns.ToArray();

            var logInfos = new List<LogDirectoryInfo>();

            logInfos.Add(applicationLogInfo);

            // If Aloha logs don't exist, then this isn't a problem. We'll just not add to the logs for Aloha information
            foreach (var alohaLogFolder in AlohaMetadataInfo.GetAlohaLogFolders())
            {
                // One entry for each candidate folder, whether or not it exists, all sharing the
                // debout patterns and the "Iber" collection subfolder.
                logInfos.Add(new LogDirectoryInfo()
                {
                    LogDirectoryRoot = alohaLogFolder,
                    LogFilePatterns = AlohaMetadataInfo.GetDeboutLogfilePatterns(),
                    CollectionSubfolderName = "Iber"
                });
            }

            return logInfos.ToArray();
        }
    }
}
