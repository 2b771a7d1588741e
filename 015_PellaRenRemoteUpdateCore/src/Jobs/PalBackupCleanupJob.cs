/*
 * Recurring maintenance job that finds expired PAL backup folders and returns deletion jobs for
 * them rather than deleting anything itself. For each configured middleware it finds the directory
 * two levels above the PAL profile file and scans its subfolders. A subfolder counts as a backup
 * only if it holds a "rus.palBackup" marker whose text equals the second underscore-separated part
 * of the folder name. That part must also parse as DateTime ticks older than the configured
 * interval.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using PellaRen.Common.PersistedData;
using PellaRen.Common.Services;
using PellaRen.RemoteUpdateCore.Configuration;
using PellaRen.RemoteUpdateCore.MiddlewareMetadata;
using PellaRen.RemoteUpdateCore.Models;
using Microsoft.Extensions.Logging;

namespace PellaRen.RemoteUpdateCore.Jobs
{
    public class PalBackupCleanupJob : JobBase, IRecurringJob
    {
        private readonly Middleware[] _middlewares;
        private readonly RusConfiguration _rusConfiguration;
        private readonly IServiceInfo _serviceInfo;
        private readonly IPersistedDataFactory<PersistedDataTypes> _persistedDataFactory;
        private readonly ILogger _logger;

        public override string FriendlyName => "PAL Backup Cleanup";
        /// <summary>
        /// The interval is read from configuration each time the property is read.
        /// </summary>
        public uint RepeatIntervalInMilliseconds => _rusConfiguration.PalMaintenanceCheckIntervalInMilliseconds;
        public override JobType JobType => JobType.Maintenance;

        public PalBackupCleanupJob(Middleware[] middleware, RusConfiguration rusConfiguration, ILogger logger, IServiceInfo serviceInfo, IPersistedDataFactory<PersistedDataTypes> persistedDataFactory)
        {
            _rusConfiguration = rusConfiguration;
            _logger = logger;
            _serviceInfo = serviceInfo;
            _middlewares = middleware;
            _persistedDataFactory = persistedDataFactory;
        }

        public override IJob[] Run(CancellationToken tokenSource)
        {
            var cleanupJobs = new List<DeleteFolderJob>();
            
            foreach (var middleware in _middlewares)
            {
                _logger.LogInformation($"Checking {middleware} PAL directory for expired backups.");

                // The metadata handler supplies the profile location that anchors the search.
                var handler = MiddlewareDataCollector.GetMetadataHandler(middleware, _serviceInfo, new MartinConfiguration(_persistedDataFactory?.GetPersistedDataStore(PersistedDataTypes.MartinData)));
                var fileInfo = new FileInfo(handler.PalProfileLocation);

                // This is the parent of the folder holding the profile file. For example,
                // Root\A\profile gives Root; it is null when the profile's folder has no parent.
                var workingDirectory = fileInfo.Directory?.Parent;

                // Covers both a null parent and one that does not exist on disk.
                if (workingDirectory?.Exists != true)
                {
                    _logger.LogInformation($"{middleware} PAL directory does not exist");
                    continue;
                }

                var now = DateTime.UtcNow;
                var palBackups = workingDirectory.GetDirectories();
                foreach (var palBackup in palBackups)
                {
                    // Checked for each backup folder. Cancellation can therefore stop
                    // mid-middleware, and the jobs gathered so far are discarded with the
                    // exception.
                    JobHelpers.CheckCancelAndThrow(tokenSource);
                    var settingsPath = Path.Combine(palBackup.FullName, "rus.palBackup");

                    // Folders without the marker are never treated as backups.
                    if (!File.Exists(settingsPath))
                        continue;

                    var splitDirectory = palBackup.Name.Split('_');
                    // A name without an underscore has no timestamp part and is skipped.
                    if (splitDirectory.Length <= 1)
                        continue;

                    // Example: folder "Backup_5000" with a marker holding exactly "5000" passes.
                    // Extra whitespace or a newline in the marker makes the comparison fail, and
                    // the folder is kept.
                    var timeString = splitDirectory[1];
                    //We are saving to the file as a long but are assuming we will never go back in time so where 
                    //reading will be backwards compatible
                    if (File.ReadAllText(settingsPath) != timeString)
                        continue;

                    //If we can't parse we will let it build up
                    if (!long.TryParse(splitDirectory[1], out var ticks))
                        continue;

                    // Ticks become a DateTime of unspecified kind, which is compared against
                    // UtcNow below.
                    var backupDate = new DateTime(ticks);
                    var age = now - backupDate;

                    // Folders exactly at the limit are kept; only strictly older ones are
                    // scheduled.
                    if (age <= _rusConfiguration.PalBackupDeletionIntervalInDays)
                        continue;

                    _logger.LogInformation($"Scheduling deletion of {palBackup.FullName} (Age: {age})");

                    cleanupJobs.Add(new DeleteFolderJob(palBackup.FullName));
                }
            }

            // An empty array means nothing had expired or no PAL directory was found.
            return cleanupJobs.ToArray();
        }
    }
}
