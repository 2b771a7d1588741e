/*
 * Collects middleware data for a command into a local blob directory, packages it, and uploads it
 * to the command's response location. Run parses the parameters first, then checks cancellation
 * between collection, packaging and upload, and returns null.
 */
using System.Threading;
using PellaRen.Common;
using PellaRen.Common.Logging.EventLog;
using PellaRen.Common.PersistedData;
using PellaRen.Common.Services;
using PellaRen.Common.Storage;
using PellaRen.RemoteUpdateCore.Configuration;
using PellaRen.RemoteUpdateCore.MiddlewareMetadata;
using PellaRen.RemoteUpdateCore.Models;
using Microsoft.Extensions.Logging;

namespace PellaRen.RemoteUpdateCore.Jobs
{
    public class GetMiddlewareDataJob : ACommandJob
    {
        private readonly IServiceInfo _serviceInfo;
        private readonly ILogger _logger;
        private readonly IEventLogHandler _eventLogHandler;
        private readonly RusConfiguration _rusConfiguration;
        private readonly IPersistedDataFactory<PersistedDataTypes> _persistedDataFactory;

        public GetMiddlewareDataJob(RusConfiguration rusConfiguration, IServiceInfo serviceInfo, ILogger logger,
            IEventLogHandler eventLogHandler, IPersistedDataFactory<PersistedDataTypes> persistedDataFactory, Command command) : base(command)
        {
            // Dependencies are stored without null checks, so a missing one only surfaces when Run
            // uses it.
            _eventLogHandler = eventLogHandler;
            _rusConfiguration = rusConfiguration;
            _serviceInfo = serviceInfo;
            _persistedDataFactory = persistedDataFactory;
            _logger = logger;
        }

        public override IJob[] Run(CancellationToken tokenSource)
        {
            //The constructor for the wrapper will throw a specific exception if the required parameter wrapper cannot be initiated
            var wrapper = new GetMiddlewareLogFilesCommandParameters(Command.Parameters);

            // Allow cancelation
            JobHelpers.CheckCancelAndThrow(tokenSource);

            // Create the blob handler
            _logger.LogDebug("Creating blob directory under " + _rusConfiguration.BlobDirectoryPath);
            // The handler is rooted at the configured blob directory. The collector writes into
            // it, and Package turns its contents into the byte array uploaded below.
            var blobHandler = new LocalStorageBlobHandler(_rusConfiguration.BlobDirectoryPath);

            // Pull the data
            var collector = new MiddlewareDataCollector(wrapper, blobHandler, _serviceInfo, _logger, _eventLogHandler, _persistedDataFactory, tokenSource);
            // The collector runs with the token it was given above. The next check catches a
            // cancellation requested during collection before packaging starts.
            collector.Collect();

            // Allow cancelation
            JobHelpers.CheckCancelAndThrow(tokenSource);

            // Create the zip file
            _logger.LogDebug("Creating zip file for " + blobHandler.Name);
            // Packaging only happens after that cancellation check, so a cancelled run uploads
            // nothing.
            var data = blobHandler.Package();

            // Upload the file
            _logger.LogDebug("Uploading blob " + blobHandler.Name);
            // The upload location and storage type come from the command's Response.
            JobHelpers.UploadBlob(_logger, data, Command);

            return null;
        }

    }
}
