/*
 * Describes the Martin middleware, which runs as a plain executable rather than a Windows service
 * and so derives from AExeBasedMiddleware. Its executable and config locations default to fixed
 * paths but give way to non-empty values from MartinConfiguration. Start launches the process only
 * to stop it again at once. GetLogDirectories gathers log folders from the base class, three
 * app-setting keys and the Aloha folders. GetStartArgs takes process arguments from app settings
 * or falls back to -main.
 */
using PellaRen.RemoteUpdateCore.Commands;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace PellaRen.RemoteUpdateCore.MiddlewareMetadata
{
    public class MartinMetadata : AExeBasedMiddleware
    {
        // Constructors
        public MartinMetadata(
            Common.Services.IServiceInfo serviceInfo,
            MartinConfiguration martinConfiguration
        )
            : base(serviceInfo)
        {
            this.MartinConfiguration = martinConfiguration;

            // MartinConfiguration is assigned first so that any override reached during
            // Initialize, such as GetExePath or GetConfigPath, sees it rather than null.
            this.Initialize();
        }

        // Properties
        public override Guid Identifier
        {
            get
            {
                return CommandParser.Martin;
            }
        }
        public override string FriendlyName
        {
            get
            {
                return "MartinService";
            }
        }
        public override string DefaultServiceExePath
        {
            get
            {
                return @"C:\PellaRen\HPosIntegration\MartinService.exe";
            }
        }
        public override string DefaultConfigFilePath
        {
            get
            {
                return @"C:\PellaRen\HPosIntegration\fp.config";
            }
        }
        public override IReadOnlyList<string> DefaultEventLogSourceNames
        {
            get
            {
                return new[]
                {
                    "MartinSvc"
                };
            }
        }
        public override string DefaultLogDirectory
        {
            get
            {
                return @"C:\PellaRen\HPosIntegration\LogFiles";
            }
        }
        public override string LogDirectoryAppSettingKey
        {
            get
            {
                return "logDir";
            }
        }

        public override string DefaultPalProfilePath
        {
            get
            {
                return @"C:\PellaRen\HPosIntegration\pal\profile.dat";
            }
        }
        public override string DefaultLogFileName
        {
            get
            {
                return "Martin";
            }
        }
        public override string PalDirectoryAppSettingKey
        {
            get
            {
                return "pal.deviceProfileLocation";
            }
        }
        public override bool SupportsPal { get { return true; } }
        public override string PalDefaultDeviceConfigPath
        {
            get
            {
                return @"%PROGRAMDATA%\PellaRen\HPosIntegration\device";
            }
        }
        public override string PalDeviceConfigLocationAppSettingKey
        {
            get
            {
                return "pal.deviceConfigLocation";
            }
        }

        /// <summary>
        /// Held so that CreateNew can pass the same configuration on to the new instance.
        /// </summary>
        protected MartinConfiguration MartinConfiguration { get; }

        /// <summary>
        /// Both extra files have no app-setting key and use a bare file name as DefaultPath, unlike
        /// the FCC entry, which uses a key and a full path.
        /// </summary>
        public override IReadOnlyList<ExtraFile> ExtraFileDefinitions { get; } = new[]
        {
            new ExtraFile()
            {
                AppSettingKey=null,
                FriendlyName="Remote config file",
                DefaultPath="fp.config.remote"
            },
            new ExtraFile()
            {
                AppSettingKey=null,
                FriendlyName="Binmap file",
                DefaultPath="binmap.xml"
            }
        };

        /// <summary>
        /// fp.config is primary, matching the file name in DefaultConfigFilePath, and it names the
        /// app-setting keys to persist.
        /// </summary>
        public override IReadOnlyList<IMiddlewareConfigFile> ConfigFiles { get; } = new MiddlewareConfigFile[]
        {
            new MiddlewareConfigFile("fp.config")
            {
                IsPrimary = true,
                AmaCapable = true,
                PersistAppSettings = new []
                {
                    "MerchantID",
                    "crowleyUrl",
                    "ama.enabled",
                    "poi.enableUsb",
                    "poi.enableBluetooth",
                    "poi.bluetoothDeviceDriver"
                }
            },
            new MiddlewareConfigFile("ama.config"),
            new MiddlewareConfigFile("binmap.xml")
        };

        // Methods
        public override IMiddlewareMetadata CreateNew()
        {
            return new MartinMetadata(
                this.ServiceInfo,
                this.MartinConfiguration);
        }

        /// <summary>
        /// When the start succeeds, Stop's result is returned, so true means the process was both
        /// started and stopped. A failed start returns false without calling Stop.
        /// </summary>
        public override bool Start(ILogger logger)
        {
            var started = base.Start(logger);

            if (started)
            {
                logger.LogInformation("Although RUS was able to start an instance of Martin, RUS cannot guarantee Martin is in a valid state to process work. Martin will now be stopped.");
                return base.Stop(logger);
            }

            return false;
        }

        /// <summary>
        /// A null MartinConfiguration or an empty InstallDir keeps the default path. Otherwise
        /// InstallDir is treated as a folder and only the default's file name is appended: for
        /// example, InstallDir D:\Apps\Martin gives D:\Apps\Martin\MartinService.exe.
        /// </summary>
        internal override string GetExePath()
        {
            var martinExeDatabaseOverrideFullPath = this.MartinConfiguration?.InstallDir;
            if (string.IsNullOrEmpty(martinExeDatabaseOverrideFullPath))
            {
                return this.DefaultServiceExePath;
            }
            else
            {
                return Path.Combine(martinExeDatabaseOverrideFullPath, new FileInfo(this.DefaultServiceExePath).Name);
            }
        }

        /// <summary>
        /// Unlike InstallDir, the stored configPath is used whole as the file path rather than
        /// being combined with a file name.
        /// </summary>
        protected override string GetConfigPath()
        {
            var configPathInDb = this.MartinConfiguration?.ConfigPath;
            if (string.IsNullOrEmpty(configPathInDb))
            {
                return this.DefaultConfigFilePath;
            }
            else
            {
                return configPathInDb;
            }
        }

        protected override IReadOnlyList<LogDirectoryInfo> GetLogDirectories(System.Configuration.KeyValueConfigurationCollection appSettings)
        {
            // Entries come in a fixed order: those from the base class first, then FPStart, then
            // FPActivity with ptrhndlr, then FPUI, then one per Aloha folder.
            var logDirs = new List<LogDirectoryInfo>(base.GetLogDirectories(appSettings));

            logDirs.AddRange(new[]
{

                // FPStart
                new LogDirectoryInfo
                {
                    // Each of the three folders reads its own app-setting key and uses
                    // DefaultLogDirectory as the default value. With none of the keys set, all
                    // three share the same root and differ only in their filename patterns.
                    LogDirectoryRoot=Environment.ExpandEnvironmentVariables(Common.Configuration.ConfigurationManagerEx.GetRequiredStringSetting(appSettings, "aloha.fpstart.logdir", this.DefaultLogDirectory)),
                    LogFilePatterns=new[]
                    {
                        RegexUtil.RegexForLogFilename("FPStart")
                    }
                },

                // FPActivity/ptrhndlr
                new LogDirectoryInfo
                {
                    LogDirectoryRoot=Environment.ExpandEnvironmentVariables(Common.Configuration.ConfigurationManagerEx.GetRequiredStringSetting(appSettings, "aloha.print.logdir", this.DefaultLogDirectory)),
                    LogFilePatterns=new[]
                    {
                        RegexUtil.RegexForLogFilename("FPActivity"),
                        RegexUtil.RegexForLogFilename("ptrhndlr"),
                    }
                },

                // FPUI
                new LogDirectoryInfo
                {
                    LogDirectoryRoot=Environment.ExpandEnvironmentVariables(Common.Configuration.ConfigurationManagerEx.GetRequiredStringSetting(appSettings, "aloha.fpui.logdir", this.DefaultLogDirectory)),
                    LogFilePatterns=new[]
                    {
                        RegexUtil.RegexForLogFilename("FPUI")
                    }
                }
            });

            // Every Aloha folder gets the same patterns and the collection subfolder name Iber.
            var alohaDirs = AlohaMetadataInfo.GetAlohaLogFolders();
            foreach (var alohaEventLogDir in alohaDirs)
            {
                logDirs.Add(new LogDirectoryInfo
                {
                    LogDirectoryRoot = alohaEventLogDir,
                    LogFilePatterns = AlohaMetadataInfo.GetDeboutLogfilePatterns(),
                    CollectionSubfolderName = "Iber"
                });
            }
            return logDirs.ToArray();
        }

        /// <summary>
        /// Example: with fp.martinProcessArguments set to -x, the result is -x. When the key is
        /// absent, the indexer returns null and ?. yields null; when the value is empty, it is
        /// skipped too. Both cases fall through to -main.
        /// </summary>
        protected override string GetStartArgs(System.Configuration.KeyValueConfigurationCollection appSettings)
        {
            // A null collection cannot be indexed, so it takes the default argument directly.
            if (appSettings == null){
                return "-main";
            }

            var configOverride = appSettings["fp.martinProcessArguments"]?.Value;

            if(!string.IsNullOrEmpty(configOverride))
            {
                return configOverride;
            }

            return "-main";
        }
    }
}
