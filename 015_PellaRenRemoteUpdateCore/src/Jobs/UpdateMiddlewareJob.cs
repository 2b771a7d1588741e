/*
 * Runs a middleware installer delivered by a command. It downloads the blob to get the installer
 * path, turns the command parameters into installer arguments and names a per-command install log.
 * It then runs the installer through ExecuteHelpers with the configured completion timeout.
 * Cancellation is checked only once, after this preparation and just before the process starts.
 */
using PellaRen.RemoteUpdateCore.Commands;
using PellaRen.RemoteUpdateCore.Configuration;
using PellaRen.RemoteUpdateCore.Logging;
using PellaRen.RemoteUpdateCore.MiddlewareUpdates;
using PellaRen.RemoteUpdateCore.Models;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading;

namespace PellaRen.RemoteUpdateCore.Jobs
{
    public class UpdateMiddlewareJob : ACommandJob
    {
        private readonly ILogger _logger;
        private readonly RusConfiguration _rusConfiguration;
        private readonly RusPersistedData _rusPersistedData;

        public UpdateMiddlewareJob(
            RusConfiguration rusConfiguration,
            ILogger logger,
            RusPersistedData rusPersistedData,
            Command command) :
            base(command)
        {
            _rusPersistedData = rusPersistedData;
            _rusConfiguration = rusConfiguration;
            _logger = logger;
        }

        public override IJob[] Run(CancellationToken tokenSource)
        {
            _logger.LogInformation($"Starting download for command {Command.Id}");
            var installerPath = JobHelpers.DownloadBlob(Command, _rusConfiguration.BlobDirectoryPath, _logger, true, true);
            var updateFlags = new MiddlewareUpdateFlags(Command.Parameters);
            // With default settings the name is Rus_MW-Update_<command id>_<UTC time as
            // yyyyMMdd-HHmmss>.log, placed in the log directory.
            var installLogPath = Path.Combine(_rusConfiguration.LogDirectoryPath,
                $"{_rusConfiguration.LogFilePrefix}_MW-Update_{Command.Id}_{DateTime.UtcNow:yyyyMMdd-HHmmss}.log");

            var (processInfo, processLogPath) = ExecuteHelpers.GetProcessStartInfoForUpdateCommand(
                installerPath, 
                installLogPath,
                Command.Id,
                updateFlags?.GetInstallerArguments());

            JobHelpers.CheckCancelAndThrow(tokenSource);

            // The timeout is the configured minutes converted to milliseconds, 1,800,000 by
            // default.
            ExecuteHelpers.RunFileWithArgs(processInfo, _logger, processLogPath,
                _rusConfiguration.ExternalProcessCompletionTimeoutInMilliseconds, tokenSource, false);

            return null;
        }
    }
}
