/*
 * Describes a middleware program that runs as a plain executable, and turns per-product defaults
 * plus the settings in its config file into concrete paths, names and arguments. A derived
 * constructor calls Initialize once its overrides can answer. Initialize resolves the exe path,
 * loads the config through ServiceInfo, and fills the log directories, start arguments, PAL
 * locations, event log sources and extra file paths from those settings. Until that call, every
 * resolved property stays null. Start and Stop share one guard that checks ServiceInfo and the exe
 * before handing the exe path to a delegate.
 */
using PellaRen.Common.Configuration;
using PellaRen.Common.Services;
using PellaRen.RemoteUpdateCore.Commands;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;

namespace PellaRen.RemoteUpdateCore.MiddlewareMetadata
{
    ///<summary>Abstract class for defining metadata about middleware of the Executable type.</summary>
    public abstract class AExeBasedMiddleware : IMiddlewareMetadata
    {
        /// <summary>
        /// Factory for a fresh instance of the same concrete metadata type, built over the same
        /// kind of service info.
        /// </summary>
        public abstract IMiddlewareMetadata CreateNew();

        /// <summary>
        /// Get the path to the executable that is the actual middleware process. This is the
        /// exe path you would have to start to start the middleware service
        /// </summary>
        internal abstract string GetExePath();

        /// <summary>
        /// Get the path to the config file to be used when starting the middleware executable. This
        /// is usually the same as "DefaultConfigFilePath"
        /// </summary>
        protected abstract string GetConfigPath();

        public abstract Guid Identifier { get; }

        public abstract string FriendlyName { get; }

        /// <summary>
        /// Resolved by Initialize from GetConfigPath, or from DefaultConfigFilePath when that
        /// returns null.
        /// </summary>
        public string ConfigFilePath { get; private set; }

        /// <summary>
        /// Appends ".config" to the unexpanded default exe path, so "%PROGRAMFILES(X86)%\X\Svc.exe"
        /// becomes "%PROGRAMFILES(X86)%\X\Svc.exe.config" with the variable still in place.
        /// </summary>
        public virtual string DefaultConfigFilePath => DefaultServiceExePath + ".config";

        /// <summary>
        /// The exe file name with its extension, e.g. "AntonioService.exe", taken from the resolved
        /// exe path.
        /// </summary>
        public string ProcessName { get; private set; }

        public string StartArgs { get; private set; }

        public abstract string DefaultServiceExePath { get; }

        public virtual IReadOnlyList<IMiddlewareConfigFile> ConfigFiles => Array.Empty<IMiddlewareConfigFile>();

        public virtual bool SupportsPal => false;

        /// <summary>
        /// Set only when SupportsPal is true, and stays null otherwise; the same holds for
        /// PalFilter and PalDeviceConfigLocation.
        /// </summary>
        public string PalProfileLocation { get; private set; }

        public virtual string DefaultPalProfilePath => default(string);

        public virtual string PalDirectoryAppSettingKey => default(string);

        /// <summary>
        /// The profile file name with each "{...}" group turned into "*", usable as a file search
        /// pattern.
        /// </summary>
        public string PalFilter { get; private set; }

        public string PalDeviceConfigLocation { get; private set; }

        public virtual string PalDefaultDeviceConfigPath => default(string);

        public virtual string PalDeviceConfigLocationAppSettingKey => default(string);

        public virtual bool Is64bitProcess => true;

        /// <summary>
        /// Default source names first, then any non-empty values read from
        /// EventLogSourceAppSettingKeys.
        /// </summary>
        public IReadOnlyList<string> EventLogSourceNames { get; private set; }

        public abstract IReadOnlyList<string> DefaultEventLogSourceNames { get; }

        public virtual IReadOnlyList<string> EventLogSourceAppSettingKeys => default(IReadOnlyList<string>);

        public IReadOnlyList<LogDirectoryInfo> LogDirectories { get; private set; }

        public abstract string DefaultLogDirectory { get; }

        public abstract string LogDirectoryAppSettingKey { get; }

        public abstract string DefaultLogFileName { get; }

        public virtual string LogFileNameAppSettingKey => default(string);

        public IReadOnlyList<string> ExtraFiles { get; private set; }

        /// <summary>
        /// A null here makes GetExtraFiles return an empty list.
        /// </summary>
        public virtual IReadOnlyList<ExtraFile> ExtraFileDefinitions => null;

        public virtual IReadOnlyList<Middleware> ExtraMiddlewareComponents => Array.Empty<Middleware>();

        /// <summary>
        /// May be null; Initialize then works without config settings, and Start/Stop return false.
        /// </summary>
        protected IServiceInfo ServiceInfo { get; }

        public AExeBasedMiddleware(IServiceInfo serviceInfo)
        {
            ServiceInfo = serviceInfo;

            // The constructor does not call Initialize, so these stay null until the derived class
            // has finished its own setup and calls it.
            ConfigFilePath = null;
            ProcessName = null;
            LogDirectories = null;
            PalProfileLocation = null;
            PalFilter = null;
            PalDeviceConfigLocation = null;
            EventLogSourceNames = null;
            ExtraFiles = null;
        }

        /// <summary>
        /// This method should be called within the constructor of the implementing class AFTER
        /// anything needed for the implementation is set. This method initializes the settings
        /// based off the implementation values.
        /// </summary>
        /// <returns>
        /// This method returns the initialized config file. This is mostly used for derived classes
        /// to avoid re-loading the configuration object a 2nd time if they need it.
        /// </returns>
        protected virtual KeyValueConfigurationCollection Initialize()
        {
            // Read once and reused for ProcessName and as the base directory for relative extra
            // file paths.
            string exePath = GetExePath();

            // FileInfo.Name keeps only the file name, so "C:\A\Svc.exe" gives "Svc.exe".
            ProcessName = new FileInfo(exePath).Name;

            ConfigFilePath = GetConfigPath() ?? DefaultConfigFilePath;
            // appSettings is null when there is no ServiceInfo, and every helper below receives
            // that null.
            KeyValueConfigurationCollection appSettings = ServiceInfo?.GetConfigSettings(ConfigFilePath);

            // Both calls go through virtual hooks, so overrides see the settings loaded just
            // above.
            LogDirectories = GetLogDirectories(appSettings);
            StartArgs = GetStartArgs(appSettings);

            if (SupportsPal)
            {
                string defaultProfileLocation = DefaultPalProfilePath;
                // Variables are expanded after the lookup, so a config value may itself contain
                // %VAR% references.
                PalProfileLocation = Environment.ExpandEnvironmentVariables(
                    ConfigurationManagerEx.GetRequiredStringSetting(
                        appSettings,
                        PalDirectoryAppSettingKey,
                        defaultProfileLocation));

                string profileFileName = new FileInfo(PalProfileLocation).Name;
                // Matches a brace pair holding at least one non-'}' character; an empty "{}" is
                // left as is.
                Regex filterRegex = new Regex(@"\{([^\}]+)\}");
                // Example: "profile{lane}.dat" becomes "profile*.dat"; a name without braces
                // passes through unchanged.
                PalFilter = filterRegex.Replace(profileFileName, "*");

                string defaultDeviceConfigLocation = PalDefaultDeviceConfigPath;
                PalDeviceConfigLocation = Environment.ExpandEnvironmentVariables(
                    ConfigurationManagerEx.GetRequiredStringSetting(
                        appSettings,
                        PalDeviceConfigLocationAppSettingKey,
                        defaultDeviceConfigLocation));
            }

            // Defaults come first, and config values are appended without removing duplicates.
            EventLogSourceNames = CoalesceDefaultAndAppConfigDefinedData(
                appSettings,
                DefaultEventLogSourceNames,
                EventLogSourceAppSettingKeys);

            // Uses the exe path resolved at the top, so relative extra files are placed beside the
            // actual executable.
            ExtraFiles = GetExtraFiles(exePath, appSettings, ExtraFileDefinitions);

            // Returned so derived Initialize overrides can read more settings without loading the
            // file again.
            return appSettings;
        }

        /// <summary>
        /// Default is one entry, built from the log directory and log file name settings.
        /// </summary>
        protected virtual IReadOnlyList<LogDirectoryInfo> GetLogDirectories(KeyValueConfigurationCollection appSettings)
        {
            return new[] { GetApplicationLogDirectory(appSettings) };
        }

        protected virtual string GetStartArgs(KeyValueConfigurationCollection appSettings)
        {
            // Default is no start arguments.
            return null;
        }

        /// <summary>
        /// Starts the executable for the implemented middleware
        /// </summary>
        public virtual bool Start(ILogger logger)
        {
            // StartArgs is read when the delegate runs, so it holds the value set by Initialize.
            return StartOrStop(logger, (info, path) => info.StartExecutable(logger, path, StartArgs));
        }

        /// <summary>
        /// Stops the executable for the implemented middleware
        /// </summary>
        public virtual bool Stop(ILogger logger)
        {
            return StartOrStop(logger, (info, path) => info.StopExecutable(logger, path));
        }

        /// <summary>
        /// Directory and file name come from two separate keys, each expanded after lookup; the
        /// file name is turned into a single pattern by RegexUtil.
        /// </summary>
        protected LogDirectoryInfo GetApplicationLogDirectory(KeyValueConfigurationCollection appSettings)
        {
            string logDirectory = Environment.ExpandEnvironmentVariables(
                ConfigurationManagerEx.GetRequiredStringSetting(
                    appSettings,
                    LogDirectoryAppSettingKey,
                    DefaultLogDirectory));

            string logFileName = Environment.ExpandEnvironmentVariables(
                ConfigurationManagerEx.GetRequiredStringSetting(
                    appSettings,
                    LogFileNameAppSettingKey,
                    DefaultLogFileName));

            LogDirectoryInfo info = new LogDirectoryInfo();
            info.LogDirectoryRoot = logDirectory;
            info.LogFilePatterns = new string[] { RegexUtil.RegexForLogFilename(logFileName) };
            return info;
        }

        /// <summary>
        /// Resolves each extra file definition to a full path, using the config file setting when
        /// one is present and non-empty, and the expanded default otherwise.
        /// </summary>
        private static IReadOnlyList<string> GetExtraFiles(
            string servicePath,
            KeyValueConfigurationCollection appSettings,
            IReadOnlyList<ExtraFile> extraFiles)
        {
            List<string> extraFilePaths = new List<string>();

            if (extraFiles != null && extraFiles.Any())
            {
                // Files may be defined within the config file relative to the service path,
                // so we need to get the service's directory to make up any relative paths found
                string serviceDirectory = (new FileInfo(servicePath).Directory ?? new DirectoryInfo(servicePath)).FullName;

                // Definitions are handled in order, and the output keeps that order.
                foreach (ExtraFile extraFile in extraFiles)
                {
                    // The expanded default is the fallback, and for path-only settings it also
                    // supplies the file name.
                    string extraFilePath = Environment.ExpandEnvironmentVariables(extraFile.DefaultPath);

                    // A definition without a key, or a run with no loaded settings, keeps the
                    // default path.
                    if (!string.IsNullOrEmpty(extraFile.AppSettingKey) && appSettings != null)
                    {
                        // An empty fallback means a missing setting is treated the same as having
                        // no key.
                        string configPath = ConfigurationManagerEx.GetRequiredStringSetting(
                            appSettings,
                            extraFile.AppSettingKey,
                            string.Empty);

                        if (!string.IsNullOrEmpty(configPath))
                        {
                            configPath = Environment.ExpandEnvironmentVariables(configPath);
                            if (extraFile.AppSettingPathOnly)
                            {
                                // Path-only: the setting names a folder. Example: setting
                                // "D:\Shared" with default "fp.config.remote" gives
                                // "D:\Shared\fp.config.remote".
                                extraFilePath = Path.Combine(configPath, new FileInfo(extraFilePath).Name);
                            }
                            else
                            {
                                // Otherwise the setting replaces the whole path, including the
                                // file name.
                                extraFilePath = configPath;
                            }
                        }
                    }

                    // Ensure the full path is within the list
                    if (!string.IsNullOrEmpty(extraFilePath))
                    {
                        // An absolute path such as "C:\x\BinMap.xml" parses as a file URI, and
                        // LocalPath turns it back into a Windows path.
                        if (Uri.TryCreate(extraFilePath, UriKind.Absolute, out Uri fileUri))
                        {
                            extraFilePath = fileUri.LocalPath;
                        }
                        else
                        {
                            // A relative path such as "BinMap.xml" fails the URI parse and is
                            // placed in the service directory, giving "<serviceDir>\BinMap.xml".
                            extraFilePath = Path.Combine(serviceDirectory, extraFilePath);
                        }

                        extraFilePaths.Add(extraFilePath);
                    }
                }
            }

            // Returns an empty array, not null, when there are no definitions.
            return extraFilePaths.ToArray();
        }

        /// <summary>
        /// Returns a new array of the defaults (empty if null) followed by each non-empty value
        /// found under the given keys.
        /// </summary>
        private static IReadOnlyList<string> CoalesceDefaultAndAppConfigDefinedData(
            KeyValueConfigurationCollection appSettings,
            IReadOnlyList<string> defaultList,
            IReadOnlyList<string> configKeys)
        {
            // Copied into a new list so that appending never touches the default list.
            List<string> stringSet = defaultList?.ToList() ?? new List<string>();

            if (appSettings != null && configKeys != null && configKeys.Any())
            {
                foreach (string key in configKeys)
                {
                    // A missing key yields null, and the check below skips it.
                    string configValue = ConfigurationManagerEx.GetRequiredStringSetting(appSettings, key, null);
                    if (!string.IsNullOrEmpty(configValue))
                    {
                        stringSet.Add(configValue);
                    }
                }
            }

            // A new array is returned on each call.
            return stringSet.ToArray();
        }

        /// <summary>
        /// Returns true as soon as the action has been invoked; this does not confirm that the
        /// process actually started or stopped.
        /// </summary>
        private bool StartOrStop(ILogger logger, Action<IServiceInfo, string> action)
        {
            // Shortcut out if nothing to act upon
            if (ServiceInfo == null)
            {
                // Without ServiceInfo nothing can be checked or acted on, so this reports a
                // failure.
                logger.LogWarning($"Could not start/stop middleware. An instance of {typeof(IServiceInfo)} was not provided; OS-specific operations cannot be performed.");
                return false;
            }

            // The exe path is resolved again on each call rather than cached.
            string exePath = GetExePath();

            // Shortcut out if exe is definitely missing
            if (!ServiceInfo.ExistsExecutable(logger, exePath))
            {
                // A missing executable is logged with the path that was checked, and the action is
                // never run.
                logger.LogWarning("Could not start/stop middleware. The executable could not be found. Expected path: " + exePath);
                return false;
            }

            // Attempt to act on it. This may provide no exception because the call is done asynchronously...
            action(ServiceInfo, exePath);
            // True here only means the request was issued.
            return true;
        }
    }
}
