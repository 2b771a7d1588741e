/*
 * Runs queued jobs one at a time on a single background task, drawing from two unbounded queues:
 * one for regular jobs and one for maintenance jobs. The constructor fills both queues, RunAsync
 * starts the loop, and Stop cancels the shared linked token and waits for the loop to exit. A
 * job's Run may return follow-up jobs, which are queued by their JobType. Recurring jobs are put
 * back after their interval, and command jobs report their outcome to the endpoint. Delayed jobs
 * and re-added recurring jobs reach their queue from a timer continuation on another thread, which
 * is why thread-safe blocking collections are used.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using PellaRen.Common.Logging.EventLog;
using PellaRen.Common.PersistedData;
using PellaRen.Common.Services;
using PellaRen.RemoteUpdateCore.Ama;
using PellaRen.RemoteUpdateCore.Configuration;
using PellaRen.RemoteUpdateCore.Exceptions;
using PellaRen.RemoteUpdateCore.Jobs;
using PellaRen.RemoteUpdateCore.MiddlewareMetadata;
using PellaRen.Common.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PellaRen.RemoteUpdateCore
{
    public class RemoteUpdateProcessor
    {
        /// <summary>
        /// Order matters here: TakeFromAny tries the collections in array order, so _jobs is
        /// checked before _maintenanceJobs whenever both hold items.
        /// </summary>
        private readonly BlockingCollection<IJob>[] _priorityQueues;
        /// <summary>
        /// Linked to the host token passed to the constructor, so either that token or Stop ends
        /// the loop, interrupts the running job and stops recurring jobs from being re-added.
        /// </summary>
        private readonly CancellationTokenSource _cancelToken;
        /// <summary>
        /// Set by RunAsync and waited on by Stop, so RunAsync must have been called before Stop.
        /// </summary>
        private Task _task;

        private readonly IServiceInfo _serviceInfo;
        private readonly ILogger<RemoteUpdateService> _logger;
        private readonly IOptions<RusConfiguration> _rusConfig;
        private readonly IEventLogHandler _eventLogHandler;
        private readonly IAmaEndpoint _amaEndpoint;
        private readonly IPersistedDataFactory<PersistedDataTypes> _persistedDataFactory;

        internal readonly BlockingCollection<IJob> _jobs = new BlockingCollection<IJob>();
        internal readonly BlockingCollection<IJob> _maintenanceJobs = new BlockingCollection<IJob>();


        public RemoteUpdateProcessor(IServiceInfo serviceInfo, ILogger<RemoteUpdateService> logger, IOptions<RusConfiguration> rusConfig,
            IEventLogHandler eventLogHandler, IAmaEndpoint amaEndpoint, IPersistedDataFactory<PersistedDataTypes> persistedDataFactory, CancellationToken cancelToken)
        {
            _cancelToken = CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
            _serviceInfo = serviceInfo;
            _logger = logger;
            _rusConfig = rusConfig;
            _eventLogHandler = eventLogHandler;
            _amaEndpoint = amaEndpoint;
            _persistedDataFactory = persistedDataFactory;

            _logger.LogInformation("Initializing command processor");
            _priorityQueues = new[] { _jobs, _maintenanceJobs };


            // The entry assembly's version is handed to both the update-check job and the
            // command-check job.
            Version appVersion = Assembly.GetEntryAssembly().GetName().Version;
            // These jobs are only queued here, and none runs until RunAsync starts the loop. The
            // two check jobs go to the regular queue and the three cleanup jobs go to the
            // maintenance queue.
            ScheduleJob(new CheckUpdateRusJob(_amaEndpoint, _logger,
                new RusPersistedData(_persistedDataFactory.GetPersistedDataStore(PersistedDataTypes.RusUpdateData)),
                appVersion));
            ScheduleJob(new CommandCheckJob(_logger, _rusConfig.Value, _amaEndpoint, _serviceInfo, _eventLogHandler, _persistedDataFactory, appVersion));
            ScheduleMaintenanceJob(new PalBackupCleanupJob(MiddlewareDataCollector.GetPalCapableMiddleware(), _rusConfig.Value, _logger, _serviceInfo, _persistedDataFactory));
            ScheduleMaintenanceJob(new BlobCleanupJob(_rusConfig.Value, _logger));
            ScheduleMaintenanceJob(new LogCleanupJob(_rusConfig.Value, _logger));
        }

        /// <summary>
        /// Returns true when the job asks for a start delay. A continuation then adds the job to
        /// jobsContainer once the delay has passed, so the caller must not add it again. The delay
        /// is in milliseconds and is logged as whole seconds, so 90500 shows as 90. Returns false
        /// without touching the queue when the job has no delay.
        /// </summary>
        internal bool HandleDelayedJob(IJob job, BlockingCollection<IJob> jobsContainer)
        {
            uint delay;
            if (job.TryGetStartDelay(out delay))
            {
                _logger.LogInformation($"Delaying scheduled start of {job.FriendlyName} for {delay / 1000} seconds");
                Task.Delay((int)delay).ContinueWith(t => jobsContainer.Add(job));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Puts the job in the regular queue whatever its JobType, either at once or after its
        /// start delay.
        /// </summary>
        internal void ScheduleJob(IJob job)
        {
            if (!HandleDelayedJob(job, _jobs))
            {
                _logger.LogInformation("Scheduling " + job.FriendlyName);
                _jobs.Add(job);
            }
        }

        /// <summary>
        /// Works like ScheduleJob but targets the maintenance queue.
        /// </summary>
        internal void ScheduleMaintenanceJob(IJob job)
        {
            if (!HandleDelayedJob(job, _maintenanceJobs))
            {
                _logger.LogInformation("Scheduling maintenance job: " + job.FriendlyName);
                _maintenanceJobs.Add(job);
            }
        }

        public Task RunAsync()
        {
            // Keeps the task in _task so Stop can wait on it; the returned task completes when the
            // loop ends.
            return _task = Task.Run(() => { Run(); });
        }

        private void Run()
        {
            try
            {
                while (!_cancelToken.IsCancellationRequested)
                {
                    IJob job;
                    // Blocks until a job arrives in either queue. Cancelling the token makes this
                    // throw OperationCanceledException, which leaves the loop through the outer
                    // catch.
                    BlockingCollection<IJob>.TakeFromAny(_priorityQueues, out job, _cancelToken.Token);
                    try
                    {
                        RunJob(job);
                    }
                    catch (Exception e)
                    {
                        // A failed report of the outcome ends only this job, not the loop.
                        _logger.LogError($"[Report Failed] {job.FriendlyName}: {e}");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is the normal way out of the loop, so it is not logged.
                return;
            }
        }

        /// <summary>
        /// Runs one job and reports how it ended. Outcomes with their own catch return after
        /// reporting, and the finally still re-queues recurring jobs unless shutdown was requested.
        /// An exception thrown by a report call inside a catch block escapes to Run.
        /// </summary>
        private void RunJob(IJob job)
        {
            _logger.LogInformation("Starting execution: " + job.FriendlyName);
            var commandJob = job as ACommandJob;
            try
            {                
                // The job receives the shared token, so Stop can interrupt it. An
                // OperationCanceledException from the job is logged as an abort and is not
                // reported as a failure.
                var followUpJobs = job.Run(_cancelToken.Token);
                // Follow-up jobs are queued before the outcome is reported, so they stay queued
                // even if the report below throws. Such a report failure lands in the general
                // catch and is then reported as a failure of the command.
                EnqueueFollowUpJobs(followUpJobs);

                if (commandJob != null)
                {
                    // A command job flagged ReportsStartedOnly reports only that its payload
                    // started. Otherwise, Run returning normally counts as success.
                    if (commandJob.ReportsStartedOnly)
                    {
                        _amaEndpoint.ReportStarted(commandJob.Command.Id);
                        _logger.LogInformation($"Payload execution started for command {commandJob.Command.Id}");
                    }
                    else
                    {
                        _amaEndpoint.ReportSuccess(commandJob.Command.Id);
                        _logger.LogInformation($"Payload execution succeeded for command {commandJob.Command.Id}");
                    }
                }
                else
                {
                    _logger.LogInformation("Job succeeded: " + job.FriendlyName);
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Command aborted due to shutdown: " + job.FriendlyName);
                return;
            }
            catch (CommandUnsupportedException cue)
            {
                // Sends the command id with the GetFlattenedMessage text, using '|' as the
                // separator.
                _amaEndpoint.ReportCommandUnsupported(commandJob.Command.Id, cue.GetFlattenedMessage(true, "|"));
                _logger.LogWarning($"[Unsupported Command] {job.FriendlyName}: {cue}");
                return;
            }
            catch (PayloadValidationFailedException pvfe)
            {
                _amaEndpoint.ReportValidationFailed(commandJob.Command.Id, pvfe.GetFlattenedMessage(true, "|"));
                _logger.LogError($"[Validation Failed] {job.FriendlyName}: {pvfe}");
                return;
            }
            catch (PayloadDownloadFailedException pdfe)
            {
                _amaEndpoint.ReportDownloadFailed(commandJob.Command.Id, pdfe.GetFlattenedMessage(true, "|"));
                _logger.LogError($"[Download Failed] {job.FriendlyName}: {pdfe}");
                return;
            }
            catch (Exception e)
            {
                // Any other exception is logged for every job. Only a command job also sends a
                // failure report, and that report carries just the exception message.
                _logger.LogError($"[Job Failed] {job.FriendlyName}: {e}");
                if (commandJob != null)
                {
                    _amaEndpoint.ReportFailure(commandJob.Command.Id, e.Message);
                }
                return;
            }
            finally
            {
                // During shutdown a recurring job is not queued for another run.
                if (!_cancelToken.IsCancellationRequested)
                {
                    ReAddJobIfRecurring(job);
                }
            }
        }

        /// <summary>
        /// Puts the same job instance back after RepeatIntervalInMilliseconds and picks the queue
        /// by JobType; for example, 3600000 ms is logged as 3600 seconds. Jobs that are not
        /// recurring are dropped.
        /// </summary>
        private void ReAddJobIfRecurring(IJob job)
        {
            if (job is IRecurringJob recurringJob)
            {
                _logger.LogInformation($"Scheduling next execution of {job.FriendlyName} in {recurringJob.RepeatIntervalInMilliseconds / 1000} seconds");
                Task.Delay((int)recurringJob.RepeatIntervalInMilliseconds).ContinueWith(t =>
                {
                    if (job.JobType == JobType.Maintenance)
                    {
                        _maintenanceJobs.Add(job);
                    }
                    else
                    {
                        _jobs.Add(job);
                    }
                });
            }
        }

        /// <summary>
        /// A null array means there are no follow-ups. Follow-ups are queued at once by JobType,
        /// without checking any start delay they may have.
        /// </summary>
        private void EnqueueFollowUpJobs(IJob[] followUpJobs)
        {
            if (followUpJobs == null) return;
            foreach (var job in followUpJobs)
            {
                if (job.JobType == JobType.Maintenance)
                {
                    _maintenanceJobs.Add(job);
                }
                else
                {
                    _jobs.Add(job);
                }
            }
        }

        public void Stop(int timeoutInMilliseconds, CancellationToken cancelTokenForStop)
        {
            _logger.LogInformation("Service stop requested, waiting for exit");
            // Cancels the linked source, which wakes TakeFromAny and signals the running job
            // through its token.
            _cancelToken.Cancel(false);
            try
            {
                // Waits at most timeoutInMilliseconds, and a timeout simply returns. Cancelling
                // cancelTokenForStop ends the wait early through the swallowed
                // OperationCanceledException.
                _task.Wait(timeoutInMilliseconds, cancelTokenForStop);
            }
            catch (OperationCanceledException) { }
        }
    }
}
