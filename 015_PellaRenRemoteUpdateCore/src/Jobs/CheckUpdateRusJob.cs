/*
 * Reports how a RUS self-update that was pending when the process started turned out. If a command
 * id was persisted, the running version is compared with the stored version, success or failure is
 * reported to the endpoint, and the pending id is cleared.
 */
using PellaRen.RemoteUpdateCore.Ama;
using PellaRen.RemoteUpdateCore.Configuration;
using Microsoft.Extensions.Logging;
using System.Threading;

namespace PellaRen.RemoteUpdateCore.Jobs
{
    // This should only be used once at the start of the RUS process.

    public class CheckUpdateRusJob : JobBase
    {
        private readonly ILogger _logger;
        private readonly IAmaEndpoint _amaEndpoint;

        //persisted data
        private readonly RusPersistedData _persistedData;

        //currently running service version
        private readonly System.Version _currentServiceVersion;

        public override string FriendlyName => "Check for RUS Update";

        public override JobType JobType => JobType.Command;

        public CheckUpdateRusJob(IAmaEndpoint amaEndpoint, ILogger logger, RusPersistedData persistedData, System.Version currentServiceVersion)
        {
            _currentServiceVersion = currentServiceVersion;
            _persistedData = persistedData;
            _amaEndpoint = amaEndpoint;
            _logger = logger;
        }

        public override IJob[] Run(CancellationToken tokenSource)
        {
            string commandId = _persistedData.CommandId;
            string storedVersion = _persistedData.ServiceVersion;

            _logger.LogDebug("Checking for pending RUS Update");

            // A blank command id means no update is pending and nothing is reported.
            if (!string.IsNullOrWhiteSpace(commandId))
            {
                _logger.LogInformation("Pending RUS update found (" + commandId + ")");

                // An unparsable stored version becomes int.MaxValue.int.MaxValue, which no running
                // version exceeds, so the update is reported as failed.
                if (!System.Version.TryParse(storedVersion, out var storedVersion2))
                {
                    storedVersion2 = new System.Version(int.MaxValue, int.MaxValue);
                }

                // Strictly greater: stored 2.1 with running 2.2 is a success, while stored 2.1
                // with running 2.1 is a failure.
                if (_currentServiceVersion > storedVersion2)
                {
                    _logger.LogInformation("RUS update succeeded (" + commandId + ")");
                    _amaEndpoint.ReportSuccess(commandId);
                }
                else
                {
                    _logger.LogError("RUS update failed (" + commandId + ")");
                    _amaEndpoint.ReportFailure(commandId, $"Current service version: {_currentServiceVersion}. Previous service version: {storedVersion2}");
                }

                _logger.LogDebug("Clearing pending RUS update");
                // Cleared after either outcome, so the next check finds no pending update.
                _persistedData.ClearUpdateRusCommandId();
            }

            return null;
        }
    }
}
