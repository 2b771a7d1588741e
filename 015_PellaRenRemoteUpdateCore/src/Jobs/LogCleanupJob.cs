using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using PellaRen.RemoteUpdateCore.Configuration;
using Microsoft.Extensions.Logging;

namespace PellaRen.RemoteUpdateCore.Jobs
{
    /// <summary>
    /// Recurring job that returns delete and archive jobs for old log files; it does not touch the
    /// files itself.
    /// </summary>
    public class LogCleanupJob: JobBase, IRecurringJob
    {
        private readonly RusConfiguration _rusConfiguration;
        private readonly ILogger _logger;

        public override string FriendlyName => "Log Cleanup";
        public uint RepeatIntervalInMilliseconds => _rusConfiguration.LogMaintenanceCheckIntervalInMilliseconds;
        public override JobType JobType => JobType.Maintenance;


        public LogCleanupJob(RusConfiguration rusConfiguration, ILogger logger)
        {
            _rusConfiguration = rusConfiguration;
            _logger = logger;
        }

        public override IJob[] Run(CancellationToken tokenSource)
        {
            var cleanupJobs = new List<IJob>();
            var directory = new DirectoryInfo(_rusConfiguration.LogDirectoryPath);
            var now = DateTime.UtcNow;
            var alreadyCaught = new HashSet<string>();

            // DELETE - Check *.*
            if (_rusConfiguration.LogDeleteLimit != TimeSpan.Zero)
            {
                
                foreach (var fileInfo in directory.GetFiles("*.*"))
                {
                    // Allow task cancellation request.
                    JobHelpers.CheckCancelAndThrow(tokenSource);

                    // Make sure we match to a log file prior to checking the delete threshold
                    if (!_rusConfiguration.LogFileDateFormatPatternMatch
                        .Any(p => Regex.IsMatch(fileInfo.Name, p)))
                    {
                        continue;
                    }


                    var fileDate = GetLogFileDate(fileInfo.Name);

                    // Pull the age of the file
                    var age = now - fileDate;

                    // Does it pass the age?
                    if (age < _rusConfiguration.LogDeleteLimit)
                    {
                        continue;
                    }

                    // Log
                    _logger.LogInformation($"Scheduling deletion of {fileInfo.FullName} (Age: {age})");

                    // Add this to the list of pending jobs
                    cleanupJobs.Add(new DeleteFileJob(fileInfo.FullName));
                    // Recorded so the archive pass skips files already scheduled for deletion and
                    // never schedules both for one file.
                    alreadyCaught.Add(fileInfo.FullName);
                }
            }

            // This would previously use the .log extensions; however, there are .xml archived logs
            // that we will still be caching.
            // iOS and susanna were dumping a lot of logs to the directory which was causing poll time to get lengthy
            // The logs are too verbose to be useful, we will archive them to zip after they are x-days old

            // ARCHIVE - Check *.xml
            if (_rusConfiguration.LogArchivalLimit != TimeSpan.Zero)
            {
                // Process list and schedule jobs
                foreach (var fileInfo in directory.GetFiles("*.xml"))
                {
                    // Allow task cancellation request.
                    JobHelpers.CheckCancelAndThrow(tokenSource);

                    // Make sure we match to a log file prior to checking the archive threshold
                    if (!_rusConfiguration.LogFileDateFormatPatternMatch
                        .Any(p => Regex.IsMatch(fileInfo.Name, p)))
                    {
                        continue;
                    }


                    var fileDate = GetLogFileDate(fileInfo.Name);

                    // Pull the age of the file
                    var age = now - fileDate;

                    // Does it pass the age?
                    if (age <= _rusConfiguration.LogArchivalLimit || alreadyCaught.Contains(fileInfo.FullName))
                    {
                        continue;
                    }

                    // Log
                    _logger.LogInformation($"Scheduling archive of {fileInfo.FullName} (Age: {age})");

                    // Add this to the list of pending jobs
                    cleanupJobs.Add(new ArchiveFileJob(fileInfo.FullName));
                }
            }

            return cleanupJobs.ToArray();
        }

        /// <summary>
        /// This method assumes that a log file name has the following: Prefix_Date_timestamp, based on the date on the
        /// file we can determine the age of the file.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private DateTime GetLogFileDate(string filePath)
        {
            var fileName = Path.GetFileNameWithoutExtension(filePath);

            //The next two if statements assume a ordering of Date_Timestamp
            //If the prefix exists then remove it.
            if (fileName.StartsWith(_rusConfiguration.LogFilePrefix))
                fileName = fileName.Substring(_rusConfiguration.LogFilePrefix.Length).Trim('_');

            var splitIndex = fileName.LastIndexOf('_');
            //Remove the timestamp to avoid having to guess timestamp format
            if (splitIndex > 0)
                fileName = fileName.Substring(0, splitIndex);

            if (DateTime.TryParseExact(fileName,
                _rusConfiguration.LogFileDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
            {
                return result;
            }

            // Only the name is combined with LogDirectoryPath, so the fallback assumes the file
            // lives directly in that directory.
            var fileInfo = new FileInfo(Path.Combine(_rusConfiguration.LogDirectoryPath, filePath));
            return fileInfo.LastWriteTimeUtc;
        }
    }
}
