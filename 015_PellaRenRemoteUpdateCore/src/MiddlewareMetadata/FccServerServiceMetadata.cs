/*
 * Describes one Windows-service-hosted middleware to the update core by overriding members of
 * AServiceBasedMiddleware with fixed values. These values are its identifier from CommandParser,
 * its service and event log source names, default executable and log paths written with
 * environment-variable placeholders, the config files to handle, and one extra file. Only
 * GetLogDirectories computes anything: it turns the configured log file path into a folder plus a
 * filename pattern. CreateNew builds a fresh instance around the same service info.
 */
using PellaRen.RemoteUpdateCore.Commands;
using System;
using System.Collections.Generic;
using System.Configuration;

namespace PellaRen.RemoteUpdateCore.MiddlewareMetadata
{
    public class FccServerServiceMetadata : AServiceBasedMiddleware
    {
        // Constructors
        public FccServerServiceMetadata(Common.Services.IServiceInfo serviceInfo)
            : base(serviceInfo)
        { }

        // Properties
        public override Guid Identifier
        {
            get
            {
                return CommandParser.FccServer;
            }
        }
        public override string FriendlyName
        {
            get
            {
                return "FreewayServerService";
            }
        }
        public override string DefaultServiceExePath
        {
            get
            {
                return @"%PROGRAMFILES(X86)%\PellaRen\Freeway Commerce Connect\FreewayServerService.exe";
            }
        }
        public override IReadOnlyList<string> ServiceNames
        {
            get
            {
                return new[]
                {
                    "FCCServerSvc"
                };
            }
        }
        /// <summary>
        /// Two sources are returned here while ServiceNames returns one. Each read of these getters
        /// allocates a new array.
        /// </summary>
        public override IReadOnlyList<string> DefaultEventLogSourceNames
        {
            get
            {
                return new[]
                {
                    "FigaroSvc",
                    "FCCServerSvc"
                };
            }
        }
        public override IReadOnlyList<string> EventLogSourceAppSettingKeys
        {
            get
            {
                return new[]
                {
                    "EventLogName"
                };
            }
        }
        public override string DefaultLogDirectory
        {
            get
            {
                return @"%PROGRAMDATA%\PellaRen\Freeway Commerce Connect\log\FCC-server";
            }
        }
        /// <summary>
        /// The setting read with this key holds a log file path, not a folder, so GetLogDirectories
        /// splits it into directory and file name. DefaultLogDirectory likewise ends with the file
        /// stem FCC-server rather than a folder.
        /// </summary>
        public override string LogDirectoryAppSettingKey
        {
            get
            {
                return "logFileName";
            }
        }
        public override string DefaultLogFileName
        {
            get
            {
                return "FCC-server";
            }
        }

        /// <summary>
        /// This list is initialised once per instance, unlike the getters above, which build a new
        /// array on each read. Only the executable's config is primary and marked AmaCapable, and
        /// only it lists app-setting keys to persist.
        /// </summary>
        public override IReadOnlyList<IMiddlewareConfigFile> ConfigFiles { get; } = new MiddlewareConfigFile[]
        {
            new MiddlewareConfigFile("FreeWayServerService.exe.config")
            {
                IsPrimary = true,
                AmaCapable = true,
                PersistAppSettings = new[]
                {
                    "TLSSusannaConnection.sslThumbprint",
                    "SSLThumbprint",
                    "sslCertificateThumbprint",
                    "httpStreamProxy.sslThumbprint",
                    "httpStreamProxy.httpsThumbprint"
                }
            },
            new MiddlewareConfigFile("ama.config"),
            new MiddlewareConfigFile("OpiIssuerID.xml")
        };

        public override IReadOnlyList<ExtraFile> ExtraFileDefinitions
        {
            get
            {
                return new[]
                {
                    new ExtraFile()
                    {
                        AppSettingKey="binMapFile",
                        FriendlyName="Bin Map file",
                        DefaultPath=@"%PROGRAMDATA%\PellaRen\Freeway Commerce Connect\BinMap.DAT"
                    }
                };
            }
        }

        // Methods
        public override IMiddlewareMetadata CreateNew()
        {
            return new FccServerServiceMetadata(
                this.ServiceInfo);
        }

        protected override IReadOnlyList<LogDirectoryInfo> GetLogDirectories(
            System.Configuration.KeyValueConfigurationCollection appSettings
        )
        {
            // Reads the setting with DefaultLogDirectory as the default value, then expands
            // environment variables. Example: with the default, %PROGRAMDATA% expands, and
            // FileInfo gives a DirectoryName ending in log and the Name FCC-server. The single
            // entry is therefore rooted at that log folder, with the pattern RegexUtil builds from
            // FCC-server.
            var logFilePathConfig = $"{Environment.ExpandEnvironmentVariables(Common.Configuration.ConfigurationManagerEx.GetRequiredStringSetting(appSettings, this.LogDirectoryAppSettingKey, this.DefaultLogDirectory))}";

            var defaultLogDirectoryInfo = new LogDirectoryInfo() {
                LogDirectoryRoot = new System.IO.FileInfo(logFilePathConfig).DirectoryName,
                LogFilePatterns = new[]
                {
                    RegexUtil.RegexForLogFilename(new System.IO.FileInfo(logFilePathConfig).Name)
                }
            };

            return new[]
            {
                defaultLogDirectoryInfo
            };
        }
    }
}
