/*
 * A recurring job that polls the endpoint for pending commands and turns each into the job that
 * carries it out, returning those jobs. The command's TypeId picks the job class, and persisted
 * data stores come from the shared factory, newly wrapped for each command. Types that are not
 * supported are reported back to the endpoint and get no job. The repeat interval is read from
 * configuration in minutes with a floor of five, and the first run starts after a random delay
 * shorter than one interval.
 */
using PellaRen.Common;
using PellaRen.Common.Logging.EventLog;
using PellaRen.Common.PersistedData;
using PellaRen.Common.Services;
using PellaRen.RemoteUpdateCore.Ama;
using PellaRen.RemoteUpdateCore.Commands;
using PellaRen.RemoteUpdateCore.Configuration;
using PellaRen.RemoteUpdateCore.MiddlewareMetadata;
using PellaRen.RemoteUpdateCore.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;

namespace PellaRen.RemoteUpdateCore.Jobs
{
    public class CommandCheckJob : JobBase, IRecurringJob
    {
        /// <summary>
        /// In minutes; SetIntervalInMilliseconds never returns less than this times 60000.
        /// </summary>
        public const uint MinimumRepeatInterval = 5;
        private readonly ILogger _logger;
        private readonly RusConfiguration _rusConfiguration;
        private readonly IAmaEndpoint _amaEndpoint;
        private readonly IServiceInfo _serviceInfo;
        private readonly IEventLogHandler _eventLogHandler;
	    private readonly IPersistedDataFactory<PersistedDataTypes> _persistedDataFactory;

        public Version _currentVersion;
        
        public override string FriendlyName => "Check commands";

        public uint RepeatIntervalInMilliseconds => SetIntervalInMilliseconds();

        public override JobType JobType => JobType.Command;

        public CommandCheckJob(ILogger logger, RusConfiguration rusConfiguration, IAmaEndpoint amaEndpoint, IServiceInfo serviceInfo, IEventLogHandler eventLogHandler, IPersistedDataFactory<PersistedDataTypes> persistedDataFactory, Version currentVersion)
        {
            _logger = logger;
            _rusConfiguration = rusConfiguration;
            _amaEndpoint = amaEndpoint;
            _serviceInfo = serviceInfo;
            _eventLogHandler = eventLogHandler;
            _persistedDataFactory = persistedDataFactory;
            _currentVersion = currentVersion;
        }

        public override IJob[] Run(CancellationToken tokenSource)
        {
            // When the count is zero, GetCommands is not called and no jobs are returned.
            if (_amaEndpoint.CheckForCommands() == 0)
            {
                _logger.LogInformation("No pending commands");
                return null;
            }

            // Holds jobs of every command type, not only log uploads.
            var logUploadJobList = new List<IJob>();
            var commands = _amaEndpoint.GetCommands();

            _logger.LogInformation($"Attempting to schedule {commands.Count} pending commands");

            foreach (var command in commands)
            {
                JobHelpers.CheckCancelAndThrow(tokenSource);

                switch (CommandParser.GetCommandType(command.TypeId))
                {
                    case CommandType.GetMiddlewareLogFiles:
                        logUploadJobList.Add(new GetMiddlewareDataJob(_rusConfiguration, _serviceInfo, _logger, _eventLogHandler, _persistedDataFactory, command));
                        continue;
                    case CommandType.UpdateRus:
                        // With a null factory, the ?. operator passes a null store to the wrapper.
                        logUploadJobList.Add(new UpdateRusJob(
                            _rusConfiguration,
                            _logger,
                            new RusPersistedData(_persistedDataFactory?.GetPersistedDataStore(PersistedDataTypes.RusUpdateData)),
                            command,
                            _currentVersion));

                        continue;
                    case CommandType.UpdatePal:

                        logUploadJobList.Add(new UpdatePalJob(
                            _rusConfiguration,
                            _serviceInfo,
                            _logger,
                            new MartinConfiguration(_persistedDataFactory?.GetPersistedDataStore(PersistedDataTypes.MartinData)),
                            new PalPersistedData(_persistedDataFactory?.GetPersistedDataStore(PersistedDataTypes.PalData)),
                            command));

                        continue;
                    case CommandType.UpdateMW:

                        logUploadJobList.Add(new UpdateMiddlewareJob(_rusConfiguration,
                            _logger,
                            new RusPersistedData(_persistedDataFactory?.GetPersistedDataStore(PersistedDataTypes.RusUpdateData)),
                            command));

                        continue;
                    case CommandType.UpdateConfig:

                        logUploadJobList.Add(new UpdateConfigJob(_rusConfiguration,
                           _serviceInfo,
                           _logger,
                           _persistedDataFactory,
                           command));
                        continue;
                    case CommandType.GetDeviceConfig:

                        // Uses the shared FileSystem.Singleton and passes null as the last
                        // argument.
                        logUploadJobList.Add(new GetDeviceConfigJob(
                            _serviceInfo, _logger, FileSystem.Singleton, _persistedDataFactory, command, null));
                        continue;
                        case CommandType.Unknown:
                    default:
                        // Unknown and any unmapped type are reported as unsupported and get no
                        // job; the loop then moves on to the next command.
                        _amaEndpoint.ReportCommandUnsupported(command.Id, $"Command type is not supported: {command.TypeId}");
                        _logger.LogWarning($"Command not supported, type id: {command.TypeId}");
                        continue;
                }
            }

            return logUploadJobList.ToArray();
        }

        private uint SetIntervalInMilliseconds()
        {
            // Example: a configured 3 is raised to 5, giving 300000 ms; a configured 10 gives
            // 600000 ms.
            var ms = Math.Max(_rusConfiguration.CheckForCommandsInterval, MinimumRepeatInterval) * 60 * 1000;
            // The warning is logged whenever the configured millisecond value differs from the
            // computed one, on every read of RepeatIntervalInMilliseconds.
            if (_rusConfiguration.CommandCheckIntervalInMilliseconds != ms)
            {
                _logger.LogWarning("Command Check Job interval is less than 5 minutes. It will be set to 5 minutes.");
            }
            return ms;
        }

	    public override bool TryGetStartDelay(out uint delayTime)
	    {
		    var rand = new Random();
		    // Next is never negative, so the cast does not wrap; with 300000 ms the delay falls
		    // between 0 and 299999. The method always returns true.
		    delayTime = (uint)rand.Next() % RepeatIntervalInMilliseconds;
		    return true;
	    }
	}
}
