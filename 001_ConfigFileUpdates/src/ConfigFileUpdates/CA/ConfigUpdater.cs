/*
 * Runs a configuration update over a list of files in two passes. The first pass, for each file in
 * turn, may take a backup, checks which of the source, target and transform files exist, and runs
 * a hook that may create a default. It then rechecks existence, calculates the update rules, and
 * may copy the source or write default content to the target. The second pass applies the
 * collected rules only after every file has finished the first pass. Each stage sends exceptions
 * to an abstract Handle…Failure method, which either supplies a replacement result or lets the
 * exception rethrow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Xml;
using ConfigFileUpdates.CA.Utilities;

namespace ConfigFileUpdates.CA
{
    /// <summary>
    /// Subclasses supply the backup decision, the initial rules and the failure policy; the virtual
    /// stage methods hold the default behavior.
    /// </summary>
    public abstract class ConfigUpdater<T> where T : IFileInfo
    {
        protected abstract bool ShouldBackup(T file, [NotNullWhen(true)] out byte[] content);

        protected abstract bool HandleBackupFailure(T file, Exception e, out string path);

        protected abstract bool HandleCreateDefaultBeforeCalculationFailure(T file, FileStatus status, Exception e, out string path);

        protected abstract bool HandleCreateDefaultAfterCalculationFailure(T file, FileStatus status, IReadOnlyConfigUpdateRules calculated, Exception e, out string path);

        protected abstract bool HandleGetFileStatusFailure(T file, Exception e, [NotNullWhen(true)] out FileStatus status);

        protected abstract IReadOnlyConfigUpdateRules GetInitialRules(T file);

        protected abstract bool HandleCalculationFailure(T file, FileStatus status, Exception e, out IReadOnlyConfigUpdateRules calculated);

        protected abstract bool HandleApplyUpdateFailure(T file, IReadOnlyConfigUpdateRules rules, Exception e, out bool applied);

        public ConfigUpdater(string sourceDirectory, string targetDirectory, IReadOnlyList<T> files)
        {
            SourceDirectory = sourceDirectory.ThrowIfNull();
            TargetDirectory = targetDirectory.ThrowIfNull();
            Files = files.ThrowIfNull();
        }

        protected string SourceDirectory { get; }

        protected string TargetDirectory { get; }

        protected IReadOnlyList<T> Files { get; }

        /// <summary>
        /// Iterate the list of instance "Files" and call the various "Execute" methods for processing.
        /// </summary>
        public void Execute(Action<string> log = null)
        {
            if (Files.Count == 0)
            {
                return;
            }

            // A file whose calculation yields null gets no apply step. Keys use T's equality, so a
            // file listed twice keeps only its later rules.
            var applyUpdateDictionary = new Dictionary<T, IReadOnlyConfigUpdateRules>();

            foreach (var file in Files)
            {
                ExecuteBackup(file);
                var status = ExecuteGetFileStatus(file);
                ExecuteCreateDefaultBeforeCalculation(file, status);
                // Status is read again because CreateDefaultBeforeCalculation may have created
                // files that the calculation needs to see.
                status = ExecuteGetFileStatus(file);
                var calculated = ExecuteCalculateUpdateRules(file, status, log);
                // This runs after the calculation so that preserved values are read from the
                // existing target before this step may copy the source over it.
                ExecuteCreateDefaultAfterCalculation(file, status, calculated);
                if (calculated != null)
                {
                    applyUpdateDictionary[file] = calculated;
                }
            }

            foreach (var item in applyUpdateDictionary)
            {
                ExecuteApplyUpdate(item.Key, item.Value);
            }
        }

        /// <summary>
        /// Returns the backup path, or null when ShouldBackup declines. A failure handler returning
        /// true supplies the path; otherwise the exception is rethrown with its original stack.
        /// </summary>
        internal string ExecuteBackup(T file)
        {
            try
            {
                if (ShouldBackup(file, out var bytesToBackup))
                {
                    return Backup(file, bytesToBackup);
                }

                return null;
            }
            catch (Exception e)
            {
                if (HandleBackupFailure(file, e, out var path))
                {
                    return path;
                }

                throw;
            }
        }

        /// <summary>
        /// The backup goes to TargetDirectory with a local-time, millisecond timestamp, in the form
        /// "&lt;FileName&gt;.&lt;yyyy-MM-dd_HH-mm-ss-fff&gt;.backup".
        /// </summary>
        protected virtual string Backup(T file, byte[] content)
        {
            var backupName =
                $"{file.FileName}.{DateTime.Now:yyyy-MM-dd_HH-mm-ss-fff}.backup";

            var backupPath = Path.Combine(TargetDirectory, backupName);

            File.WriteAllBytes(backupPath, content);

            return backupPath;
        }

        internal string ExecuteCreateDefaultBeforeCalculation(T file, FileStatus status)
        {
            try
            {
                return CreateDefaultBeforeCalculation(file, status);
            }
            catch (Exception e)
            {
                if (HandleCreateDefaultBeforeCalculationFailure(file, status, e, out var path))
                {
                    return path;
                }
                throw;
            }
        }

        /// <summary>
        /// The default creates nothing and returns null.
        /// </summary>
        protected virtual string CreateDefaultBeforeCalculation(T file, FileStatus status)
        {
            return null;
        }

        internal string ExecuteCreateDefaultAfterCalculation(T file, FileStatus status, IReadOnlyConfigUpdateRules calculated)
        {
            try
            {
                return CreateDefaultAfterCalculation(file, status, calculated);
            }
            catch (Exception e)
            {
                if (HandleCreateDefaultAfterCalculationFailure(file, status, calculated, e, out var path))
                {
                    return path;
                }
                throw;
            }
        }

        /// <summary>
        /// Copies the source over the target when the source exists and either the target is
        /// missing or the rule has neither PreferInPlace nor ImportSideBySide. Otherwise, if the
        /// target is missing and the file has default content, that content is written. For
        /// example, an existing target under PreferInPlace fails both tests and stays untouched,
        /// and the method returns null. The status used here is the one captured before this call.
        /// </summary>
        protected virtual string CreateDefaultAfterCalculation(T file, FileStatus status, IReadOnlyConfigUpdateRules calculated)
        {
            if(!status.TargetExists || (file.UpdateRule & (ConfigUpdateRule.PreferInPlace | ConfigUpdateRule.ImportSideBySide)) == 0)
            {
                if(status.SourceExists)
                {
                    File.Copy(status.SourcePath, status.TargetPath, overwrite: true);
                    return status.TargetPath;
                }
            }

            if(!status.TargetExists && file.TryGetDefaultContent(out var content))
            {
                File.WriteAllBytes(status.TargetPath, content);
                return status.TargetPath;
            }

            return null;
        }

        internal FileStatus ExecuteGetFileStatus(T file)
        {
            try
            {
                return GetFileStatus(file);
            }
            catch (Exception e)
            {
                if (HandleGetFileStatusFailure(file, e, out var status))
                {
                    return status;
                }
                throw;
            }
        }

        /// <summary>
        /// For FileName "app.config", the source is SourceDirectory/app.config, and the target and
        /// transform are TargetDirectory/app.config and TargetDirectory/app.config.transform.
        /// </summary>
        protected virtual FileStatus GetFileStatus(T file)
        {
            var sourcePath = Path.Combine(SourceDirectory, file.FileName);
            var targetPath = Path.Combine(TargetDirectory, file.FileName);
            var defaultTransformPath = Path.Combine(TargetDirectory, file.FileName + ".transform");

            var sourceExists = File.Exists(sourcePath);
            var targetExists = File.Exists(targetPath);
            var defaultTransformExists = File.Exists(defaultTransformPath);

            return new FileStatus(
                sourcePath: sourcePath,
                destinationPath: targetPath,
                defaultTransformPath: defaultTransformPath,
                sourceExists: sourceExists,
                destinationExists: targetExists,
                defaultTransformExists: defaultTransformExists
            );
        }

        /// <summary>
        /// Exceptions from either GetInitialRules or the calculation go to
        /// HandleCalculationFailure.
        /// </summary>
        internal IReadOnlyConfigUpdateRules ExecuteCalculateUpdateRules(T file, FileStatus status, Action<string> log = null)
        {
            try
            {
                var initialRules = GetInitialRules(file);
                return CalculateUpdateRules(file, status, initialRules, log);
            }
            catch (Exception e)
            {
                if (HandleCalculationFailure(file, status, e, out var calculated))
                {
                    return calculated;
                }
                throw;
            }
        }

        protected virtual IReadOnlyConfigUpdateRules CalculateUpdateRules(
                T file,
                FileStatus status,
                IReadOnlyConfigUpdateRules initialRules,
                Action<string> log = null)
        {
            // With no initial rules, rules stays null, and preserved values gathered below are
            // dropped unless AmaCapable creates rules later.
            ConfigUpdateRules rules = (initialRules == null) ? null : new ConfigUpdateRules(initialRules);

            Func<string, IReadOnlyList<string>, IReadOnlyDictionary<string, string>> retrieveAppSettings = (sourceXml, appSettings) =>
            {
                return ConfigTransform.RetrieveAppSettings(sourceXml, appSettings);
            };

            // This lambda ignores its list argument and always reads file.PersistXPaths.
            Func<string, IReadOnlyList<string>, IReadOnlyDictionary<string, string>> retrieveXPathInfo = (sourceXml, appSettings) =>
            {
                return ConfigTransform.RetrieveXPathInfo(sourceXml, file.PersistXPaths);
            };

            // A primary file updated under PreferInPlace or ImportSideBySide preserves every
            // appSettings entry and the whole connectionStrings element, not just the listed keys
            // and paths.
            var upgradeAllAppSettings = file.IsPrimary && (file.UpdateRule &
                (ConfigUpdateRule.PreferInPlace | ConfigUpdateRule.ImportSideBySide)) > 0;
            if (upgradeAllAppSettings)
            {
                retrieveAppSettings = (sourceXml, appSettings) =>
                {
                    return ConfigTransform.RetrieveAllAppSettings(sourceXml);
                };
                retrieveXPathInfo = (sourceXml, appSettings) =>
                {
                    return ConfigTransform.RetrieveXPathInfo(sourceXml, new [] { "configuration/connectionStrings" });
                };
            }

            // Values are preserved only for a primary file without IgnoreInPlace whose target
            // exists. Under ImportSideBySide they are read from the source file instead of the
            // target.
            if (file.IsPrimary &&
                !file.UpdateRule.HasFlag(ConfigUpdateRule.IgnoreInPlace) &&
                status.TargetExists)
            {
                string xml;

                if (file.UpdateRule.HasFlag(ConfigUpdateRule.ImportSideBySide))
                {
                    // On initial installation the side-by-side ("to import") default version is the one
                    // that is preferred, not the in-place version, so swap the use of a few local variables
                    XmlUtilities.LoadFileAndMergeSources(status.SourcePath, out xml);
                }
                else
                {
                    XmlUtilities.LoadFileAndMergeSources(status.TargetPath, out xml);
                }

                var appSettings = retrieveAppSettings(xml, file.PersistAppSettings);
                var xPathInfo = retrieveXPathInfo(xml, file.PersistXPaths);

                if (rules != null)
                {
                    foreach (var appSetting in appSettings)
                    {
                        if (appSetting.Value != null)
                        {
                            // A preserved value replaces the same key from the initial rules.
                            rules.AppSettings_Insert[appSetting.Key] = appSetting.Value;
                        }
                        else
                        {
                            // A null value means the key was missing or had no value in the file
                            // read. For example, with PersistAppSettings ["A"] and no A in that
                            // file, A is queued for removal.
                            rules.AppSettings_Remove.Add(appSetting.Key);
                        }
                    }

                    foreach (var xPathInfoItem in xPathInfo)
                    {
                        // A path that matched nothing is stored with a null value, which
                        // InsertXPaths skips, so it causes no change.
                        rules.XPath_Insert.Add(xPathInfoItem.Key, xPathInfoItem.Value);
                    }
                }
            }

            if (file.AmaCapable)
            {
                if (rules == null)
                {
                    // When no rules exist yet, fresh rules target the in-place file and its
                    // default transform path.
                    rules = new ConfigUpdateRules(
                        status.TargetPath,
                        status.DefaultTransformPath
                    );
                }

                AmaConfigUpdateRules.AddAmaUpgradeRules(
                    rules,
                    file.UpdateRule,
                    SourceDirectory,
                    TargetDirectory,
                    file.AmaActivationUrl,
                    file.AmaBaseUrl,
                    file.AmaProxyUrl,
                    log);
            }

            return rules;
        }

        /// <summary>
        /// NoEdit stops a file before ShouldApply is asked. The return value tells whether the file
        /// was written.
        /// </summary>
        internal bool ExecuteApplyUpdate(T file, IReadOnlyConfigUpdateRules rules)
        {
            try
            {
                if (file.UpdateRule.HasFlag(ConfigUpdateRule.NoEdit))
                {
                    return false;
                }

                if (ShouldApply(file, rules))
                {
                    return ApplyUpdate(file, rules);
                }

                return false;
            }
            catch (Exception e)
            {
                if (HandleApplyUpdateFailure(file, rules, e, out var retVal))
                {
                    return retVal;
                }
                throw;
            }
        }

        protected virtual bool ShouldApply(T file, IReadOnlyConfigUpdateRules rules)
        {
            // By default only primary or AmaCapable files are written.
            return file.IsPrimary || file.AmaCapable;
        }

        protected virtual bool ApplyUpdate(T file, IReadOnlyConfigUpdateRules rules)
        {
            return UpdateConfiguration(rules);
        }

        /// <summary>
        /// Returns false without writing when there are no rules or the in-place file is missing.
        /// Otherwise it edits the loaded content, adds an element for each forced configSource not
        /// already among the loaded sources (keyed by that configSource), and writes everything
        /// back through WriteFullFile.
        /// </summary>
        internal static bool UpdateConfiguration(IReadOnlyConfigUpdateRules rules)
        {
            if (rules == null || !File.Exists(rules.InPlaceConfigPath))
            {
                return false;
            }

            var configFile = XmlUtilities.LoadFileAndMergeSources(rules.InPlaceConfigPath, out var content);
            content = UpdateConfiguration(rules, content);

            if (rules.ForcedConfigSources != null)
            {
                foreach (var forcedConfigSection in rules.ForcedConfigSources)
                {
                    if (!configFile.ContainsKey(forcedConfigSection.Value))
                    {
                        var doc = new XmlDocument();
                        var forcedConfigSectionElement = doc.CreateElement(forcedConfigSection.Key);
                        forcedConfigSectionElement.SetAttribute("configSource", forcedConfigSection.Value);
                        configFile.Add(forcedConfigSection.Value, forcedConfigSectionElement);
                    }
                }
            }

            XmlUtilities.WriteFullFile(
                rules.InPlaceConfigPath,
                content,
                configFile
            );

            return true;
        }

        /// <summary>
        /// The order matters. The transform file runs first, and removals run before insertions, so
        /// a key that is both removed and inserted ends up present with the new value. XPath
        /// inserts run before appSettings inserts, so AppSettings_Insert values win over
        /// appSettings content written through XPaths.
        /// </summary>
        private static string UpdateConfiguration(IReadOnlyConfigUpdateRules rules, string configFile)
        {
            // appSettings transform
            if (!string.IsNullOrEmpty(rules.TransformPath) && File.Exists(rules.TransformPath))
            {
                var transform = File.ReadAllText(rules.TransformPath);
                configFile = ConfigTransform.Transform(configFile, transform);
            }

            // appSettings transform remove
            configFile = ConfigTransform.RemoveAppSettings(configFile, rules.AppSettings_Remove);

            // configSections transform remove
            configFile = ConfigTransform.RemoveConfigSections(configFile, rules.ConfigSections_Remove);

            // configSections transform insert
            configFile = ConfigTransform.InsertConfigSections(configFile, rules.ConfigSections_Insert);

            // xPath insert
            configFile = ConfigTransform.InsertXPaths(configFile, rules.XPath_Insert);

            // appSettings transform insert
            return ConfigTransform.InsertAppSettings(configFile, rules.AppSettings_Insert);
        }
    }
}
