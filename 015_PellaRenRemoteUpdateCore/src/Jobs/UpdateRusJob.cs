/*
 * Upgrades this service itself by running a downloaded installer, as the middleware update job
 * does, but first stores the command id and current service version in persisted data. Those
 * values stay stored if the run ends by cancellation and are cleared if it fails in any other way.
 * The job also reports only that it started.
 */
using PellaRen.RemoteUpdateCore.Commands;
using PellaRen.RemoteUpdateCore.Configuration;
using PellaRen.RemoteUpdateCore.Exceptions;
using PellaRen.RemoteUpdateCore.Logging;
using PellaRen.RemoteUpdateCore.MiddlewareUpdates;
using PellaRen.RemoteUpdateCore.Models;
using PellaRen.RemoteUpdateCore.Utilities;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading;

namespace PellaRen.RemoteUpdateCore.Jobs
{
    public class UpdateRusJob : ACommandJob
    {
        private readonly ILogger _logger;
        private readonly RusConfiguration _rusConfiguration;
        private readonly RusPersistedData _rusPersistedData;
        private readonly Version _currentServiceVersion;

        public override bool ReportsStartedOnly { get; } = true;

        public UpdateRusJob(
            RusConfiguration rusConfiguration,
            ILogger logger,
            RusPersistedData rusPersistedData,
            Command command,
            Version currentServiceVersion) :
            base(command)
        {
            _rusPersistedData = rusPersistedData;
            _rusConfiguration = rusConfiguration;
            _logger = logger;
            _currentServiceVersion = currentServiceVersion;
        }

        public override IJob[] Run(CancellationToken tokenSource)
        {
            _logger.LogInformation($"Starting download for command {Command.Id}");
            var installerPath = JobHelpers.DownloadBlob(Command, _rusConfiguration.BlobDirectoryPath, _logger, true, true);
            var updateFlags = new MiddlewareUpdateFlags(Command.Parameters);
            var installLogPath = Path.Combine(_rusConfiguration.LogDirectoryPath,
                $"{_rusConfiguration.LogFilePrefix}_MW-Update_{Command.Id}_{DateTime.UtcNow:yyyyMMdd-HHmmss}.log");

            var (processInfo, processLogPath) = ExecuteHelpers.GetProcessStartInfoForUpdateCommand(
                installerPath, 
                installLogPath,
                Command.Id,
                updateFlags?.GetInstallerArguments());

            // Written before the try, so a cancellation during the installer run leaves both
            // values in place.
            _rusPersistedData.CommandId = Command.Id;
            _rusPersistedData.ServiceVersion = _currentServiceVersion.ToString();
            try
            {
                JobHelpers.CheckCancelAndThrow(tokenSource);

                ExecuteHelpers.RunFileWithArgs(processInfo, _logger, processLogPath,
                    _rusConfiguration.ExternalProcessCompletionTimeoutInMilliseconds, tokenSource, true);
            }
            catch (OperationCanceledException)
            {
                _logger.LogTrace("Shutdown detected during Remote Update Service Upgrade");
            }
            catch
            {
                _rusPersistedData.ClearUpdateRusCommandId();
                throw;
            }

            return null;
        }
    }
}
