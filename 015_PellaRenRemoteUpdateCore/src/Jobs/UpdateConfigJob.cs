/*
 * Applies a downloaded configuration payload to one or more middleware installs. Run downloads the
 * command's blob and parses the targets and update rule. For each target it resolves the metadata
 * handler and config directory, picks the downloaded files whose names match the handler's known
 * config files, and hands them to a file updater. DoUpdate stops the middleware, runs the updater
 * and starts a fresh handler; if something fails after the stop, it puts back the updater's
 * backups and restarts. Failures of separate targets are collected, so one bad target does not
 * stop the rest.
 */
using ConfigFileUpdates.CA;
using PellaRen.Common;
using PellaRen.Common.PersistedData;
using PellaRen.Common.Services;
using PellaRen.RemoteUpdateCore.Commands.ConfigUpdate;
using PellaRen.RemoteUpdateCore.Configuration;
using PellaRen.RemoteUpdateCore.Logging;
using PellaRen.RemoteUpdateCore.MiddlewareMetadata;
using PellaRen.RemoteUpdateCore.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace PellaRen.RemoteUpdateCore.Jobs
{
    public class UpdateConfigJob : ACommandJob
    {
        private readonly ILogger _logger;
        private readonly RusConfiguration _rusConfiguration;
        private readonly IServiceInfo _serviceInfo;
        private readonly IPersistedDataFactory<PersistedDataTypes> _persistedDataFactory;

        public UpdateConfigJob(
            RusConfiguration rusConfiguration,
            IServiceInfo serviceInfo,
            ILogger logger,
            IPersistedDataFactory<PersistedDataTypes> persistedDataFactory,
            Command command) 
            : base(command)
        {
            _rusConfiguration =
                rusConfiguration.ThrowIfNull(nameof(rusConfiguration));

            _serviceInfo = serviceInfo;

            _persistedDataFactory =
                persistedDataFactory.ThrowIfNull(nameof(persistedDataFactory));

            _logger = logger.ThrowIfNull(nameof(logger));
        }

        public override IJob[] Run(CancellationToken tokenSource)
        {
            // Checked before the download, so a job that is already cancelled does no work.
            JobHelpers.CheckCancelAndThrow(tokenSource);

            _logger.LogDebug($"Creating blob directory under {_rusConfiguration.BlobDirectoryPath}");
            // The returned path must name an existing directory, because its files are listed as
            // the payload.
            var blobPath = JobHelpers.DownloadBlob(Command, _rusConfiguration.BlobDirectoryPath, _logger, true, false);
            var payloadDirectoryInfo = new DirectoryInfo(blobPath);
            if (!payloadDirectoryInfo.Exists)
            {
                throw new DirectoryNotFoundException(
                    $"Blob directory was not created: {blobPath}");
            }

            var parameters = new ConfigUpdateParameters(Command.Parameters);

            var targets = new List<Middleware>(parameters.Targets);
            var exceptions = new List<Exception>(targets.Count);
            // Each target is tried in turn. Errors other than cancellation are gathered and
            // reported together after the loop.
            foreach (Middleware middleware in targets)
            {
                // This check sits outside the try, so cancellation ends the whole job instead of
                // being collected as a per-target error.
                JobHelpers.CheckCancelAndThrow(tokenSource);
                try
                {
                    _logger.LogDebug($"Building middleware handler for {middleware}");
                    // A fresh Martin configuration is read from the persisted store for each
                    // target.
                    var martinConfiguration = new MiddlewareMetadata.MartinConfiguration(
                        _persistedDataFactory?.GetPersistedDataStore(PersistedDataTypes.MartinData));
                    var handler = MiddlewareDataCollector.GetMetadataHandler(middleware, _serviceInfo, martinConfiguration);

                    // The target directory is the folder that holds the handler's config file; the
                    // updater writes the eligible files relative to it.
                    DirectoryInfo targetDirectory = new FileInfo(handler.ConfigFilePath).Directory;
                    if (targetDirectory == null)
                    {
                        throw new InvalidOperationException("Target installation directory could not be resolved.");
                    }

                    _logger.LogDebug($"Proceeding with target directory: {targetDirectory.FullName}");

                    // Only the update rule is carried in the data; the other four arguments are
                    // null.
                    var eligibleFilesToUpdate = BuildFilesToUpdate(
                        new ConfigUpdateData(parameters.ConfigUpdateRule, null, null, null, null),
                        payloadDirectoryInfo.EnumerateFiles().Select(x => x.Name).ToArray(),
                        handler.ConfigFiles);

                    _logger.LogDebug($"The following eligible files will be processed: {string.Join(", ", eligibleFilesToUpdate.Select(x => x.FileName))}");

                    var updater = new RusConfigFileUpdater(
                        _logger,
                        blobPath,
                        targetDirectory.FullName,
                        eligibleFilesToUpdate);

                    DoUpdate(_logger, handler, updater, FileSystem.Singleton);
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                }
            }

            // If two of three targets fail, one AggregateException holding both errors is thrown,
            // and this happens only after the third target has been updated.
            if (exceptions.Count > 0)
            {
                throw new AggregateException(
                    $"One or more exceptions ocurred while updating configuration files.", exceptions);
            }

            // Returns null in place of an array of further jobs.
            return null;
        }

        /// <summary>
        /// Keeps each known config file whose Name equals a downloaded file name, ignoring case, so
        /// a downloaded App.Config selects a known app.config. Downloaded names with no known
        /// counterpart are dropped. A null list on either side gives an empty result instead of an
        /// exception.
        /// </summary>
        internal static IReadOnlyList<IFileInfo> BuildFilesToUpdate(ConfigUpdateData data, IReadOnlyList<string> downloadedFileNames, IReadOnlyList<MiddlewareMetadata.IMiddlewareConfigFile> possibleConfigFilesForUpdate)
        {
            if (downloadedFileNames == null || possibleConfigFilesForUpdate == null)
            {
                return Array.Empty<IFileInfo>();
            }

            return possibleConfigFilesForUpdate
                .Where(x => downloadedFileNames.Any(y => x.Name.Equals(y, StringComparison.OrdinalIgnoreCase)))
                .Select(x => x.AsFileInfo(data))
                .ToList();
        }

        /// <summary>
        /// Order matters: the middleware is stopped before any file changes and started only
        /// afterwards. The flag records whether the stop succeeded, which decides whether a
        /// rollback is needed.
        /// </summary>
        internal static void DoUpdate(ILogger logger, MiddlewareMetadata.IMiddlewareMetadata handler, IRusConfigFileUpdater configUpdater, IFileSystem filesystem)
        {
            bool middlewareStopped = false;

            try
            {
                if (!handler.Stop(logger))
                {
                    throw new InvalidOperationException("Failed to stop target - is the middleware installed?");
                }

                middlewareStopped = true;

                configUpdater.Execute();

                // Once CreateNew returns, both the success path and the rollback path start this
                // new handler.
                handler = handler.CreateNew();

                if (!handler.Start(logger))
                {
                    throw new InvalidOperationException("Failed to start target - is the middleware installed?");
                }
            }
            catch (Exception ex)
            {
                // If stopping failed or threw, no file was changed, so the exception passes
                // through unaltered.
                if (!middlewareStopped)
                {
                    throw;
                }

                var exceptions = new List<Exception> { ex };
                // Each backup made by the updater is put back over its target. The log text says
                // the failed file is kept under
                // target.yyyy-MM-dd_HH-mm-ss-fff.failed-update.backup, with the time in UTC. A
                // failed restore is logged and collected, so the remaining backups are still
                // tried.
                foreach (BackupStatus backupStatus in configUpdater.CreatedBackups)
                {
                    try
                    {
                        string failedUpdateFileName = $"{backupStatus.TargetAbsolutePath}.{DateTime.UtcNow:yyyy-MM-dd_HH-mm-ss-fff}.failed-update.backup";
                        filesystem.Replace(backupStatus.BackupAbsolutePath, backupStatus.TargetAbsolutePath, failedUpdateFileName);
                        logger.LogWarning(string.Format(CultureInfo.InvariantCulture, "Restored original configuration file after a failed update attempt. The (potentially malformed) updated configuration file has been preserved. Restored: {0}, Preserved: {1}", backupStatus.BackupAbsolutePath, failedUpdateFileName));
                    }
                    catch (Exception backupRestoreException)
                    {
                        logger.LogWarning(string.Format(CultureInfo.InvariantCulture, "Failed to restore configuration file after a failed update attempt. Tried to restore: {0}", backupStatus.TargetAbsolutePath));
                        exceptions.Add(backupRestoreException);
                    }
                }

                try
                {
                    // The restart is tried even after restore errors. Its boolean result is
                    // ignored; only a thrown exception is recorded.
                    handler.Start(logger);
                }
                catch (Exception startException)
                {
                    exceptions.Add(startException);
                }

                // If the original error is the only one, throw; rethrows it with its stack trace.
                // Otherwise it is wrapped, together with the restore and restart errors, in one
                // AggregateException.
                if (exceptions.Count == 1)
                {
                    throw;
                }

                throw new AggregateException("An exception occurred while updating configuration files. While attempting to undo the changes, another exception occurred.", exceptions);
            }
        }
    }
}
