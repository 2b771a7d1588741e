/*
 * A recurring maintenance job that finds blob cache folders older than the configured age and
 * returns a DeleteFolderJob for each, leaving the deleting to those jobs.
 */
using PellaRen.RemoteUpdateCore.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace PellaRen.RemoteUpdateCore.Jobs
{
    public class BlobCleanupJob : JobBase, IRecurringJob
    {
        private readonly RusConfiguration _rusConfiguration;
        private readonly ILogger _logger;

        public override string FriendlyName => "Blob storage cleanup";

        /// <summary>
        /// Read from configuration on every access.
        /// </summary>
        public uint RepeatIntervalInMilliseconds => _rusConfiguration.BlobMaintenanceCheckIntervalInMilliseconds;

        public override JobType JobType => JobType.Maintenance;

        public BlobCleanupJob(RusConfiguration rusConfiguration, ILogger logger)
        {
            _rusConfiguration = rusConfiguration;
            _logger = logger;
        }

        public override IJob[] Run(CancellationToken tokenSource)
        {
            DirectoryInfo rootCacheDir = new DirectoryInfo(_rusConfiguration.BlobDirectoryPath);
            if (!rootCacheDir.Exists)
            {
                    // nothing to do
                    return null;
            }

            var now = DateTime.UtcNow;
            var deleteFolderJobs = new List<DeleteFolderJob>();
            foreach (var dir in rootCacheDir.GetDirectories())
            {
                JobHelpers.CheckCancelAndThrow(tokenSource);

                // Folder names are read as DateTime tick counts; a name that does not parse is
                // logged and the folder is kept.
                if (long.TryParse(dir.Name, out long ticks))
                {
                    // A numeric name outside DateTime's tick range makes this constructor throw,
                    // which ends the run.
                    var creationTime = new DateTime(ticks);

                    // Measured against UtcNow, so the ticks are treated as a UTC time; example: a
                    // folder created 30 hours ago is scheduled when the limit is 24 hours.
                    var age = now - creationTime;

                    if (age > _rusConfiguration.BlobDeletionIntervalInHours)
                    {
                        _logger.LogDebug($"Scheduling deletion of {dir.FullName} (Age: {age})");
                        deleteFolderJobs.Add(new DeleteFolderJob(dir.FullName));
                    }
                }
                else
                {
                    _logger.LogDebug("Unexpected blob folder name: " + dir.FullName);
                }
            }

            // An empty array when no folder is old enough.
            return deleteFolderJobs.ToArray();
        }
    }
}
