/*
 * Uploads a stored device configuration ZIP for each middleware target of a command. Run hands
 * each target to ProcessTarget, or to a substitute callback. It collects failures so one bad
 * target does not stop the rest, then throws them together at the end. ProcessTarget finds the
 * target's config directory from middleware metadata, picks the newest
 * "{deviceId}.{timestamp}.zip" whose timestamp parses, and uploads it to the command's response
 * location. If that ZIP is older than five days, or no ZIP exists, an empty trigger file named
 * after the device ID is written to the same directory, unless one is already there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PellaRen.Common;
using PellaRen.Common.PersistedData;
using PellaRen.Common.Services;
using PellaRen.RemoteUpdateCore.Commands;
using PellaRen.RemoteUpdateCore.MiddlewareMetadata;
using PellaRen.RemoteUpdateCore.Models;
using Microsoft.Extensions.Logging;
using static System.FormattableString;

namespace PellaRen.RemoteUpdateCore.Jobs
{
    public class GetDeviceConfigJob : ACommandJob
    {
        /// <summary>
        /// Age beyond which a found ZIP is still uploaded, but a trigger file is also written.
        /// </summary>
        public static readonly TimeSpan RefreshDeviceConfigAfterTime = TimeSpan.FromDays(5);

        public delegate void ProcessTargetDelegate(Middleware target);
        /// <summary>
        /// Format of the middle segment of ZIP file names. Its fixed-width, largest-unit-first
        /// layout makes a descending string sort of the names put the newest timestamp first.
        /// </summary>
        public const string TimestampFormat = "yyyy-MM-dd_HH-mm-ss-fff";

        readonly ILogger _logger;
        readonly IServiceInfo _serviceInfo;
        private readonly IFileSystem _fileSystem;
        private readonly IPersistedDataFactory<PersistedDataTypes> _persistedDataFactory;
        /// <summary>
        /// Called once per target by Run; it defaults to ProcessTarget.
        /// </summary>
        private readonly ProcessTargetDelegate _processTargetCallback;

        internal GetDeviceConfigParameters Parameters { get; }

        public GetDeviceConfigJob(IServiceInfo serviceInfo, ILogger logger, IFileSystem fileSystem,
            IPersistedDataFactory<PersistedDataTypes> persistedDataFactory, Command command, ProcessTargetDelegate processTargetCallback = null) : base(
            command)
        {
            _ = command.ThrowIfNull(nameof(command));
            _serviceInfo = serviceInfo.ThrowIfNull(nameof(serviceInfo));
            _logger = logger.ThrowIfNull(nameof(logger));
            // A null file system falls back to the shared singleton instead of throwing, unlike
            // the other dependencies.
            _fileSystem = fileSystem ?? FileSystem.Singleton;
            _persistedDataFactory = persistedDataFactory.ThrowIfNull(nameof(persistedDataFactory));
            // Targets are parsed here, so a command without middleware targets fails at
            // construction rather than in Run.
            Parameters = new GetDeviceConfigParameters(command);

            // This callback is for unit testing purposes only. Treat as if it was a private method.
            _processTargetCallback = processTargetCallback ?? ProcessTarget;
        }

        public override IJob[] Run(CancellationToken tokenSource)
        {
            List<Exception> exceptions = new List<Exception>();

            foreach (var target in Parameters.Targets)
            {
                // This check runs before each target and outside the try. Cancellation therefore
                // ends the loop at once instead of being collected with the other failures.
                JobHelpers.CheckCancelAndThrow(tokenSource);

                try
                {
                    _processTargetCallback(target);
                }
                catch (Exception e)
                {
                    // Failures are kept so the remaining targets are still processed. This
                    // includes the InvalidOperationException that ProcessTarget throws when no ZIP
                    // exists.
                    exceptions.Add(e);
                }
            }

            if (exceptions.Count > 0)
            {
                throw new AggregateException("One or more exceptions occurred while updating configuration files.",
                    exceptions);
            }

            // null is returned once every target has succeeded.
            return null;
        }

        internal void ProcessTarget(Middleware target)
        {
            string deviceConfigPath = GetDeviceConfigPath(target);
            // The directory is created when missing, so the search below runs against an empty
            // folder instead of failing.
            string deviceConfigDirectory = _fileSystem.GetOrCreateDirectory(deviceConfigPath);

            string deviceId = GenerateFileSafeDeviceId(this.Command.TargetDeviceId);
            // Names are sorted descending, so the newest ZIP is tried first. For example,
            // "AA-BB.<later stamp>.zip" comes before "AA-BB.<earlier stamp>.zip".
            List<string> filteredPaths = _fileSystem
                .GetFilesFromDirectory(deviceConfigDirectory, Invariant($"{deviceId}.*.zip")).OrderByDescending(s => s)
                .ToList();

            foreach (var filteredPath in filteredPaths)
            {
                string[] fileNameArray = System.IO.Path.GetFileName(filteredPath).Split('.');
                // Exactly three dot-separated parts are required: device ID, timestamp and "zip".
                // A device ID that contains its own dots therefore never matches.
                if (fileNameArray.Length != 3)
                {
                    _logger.LogWarning(Invariant($"No timestamp found in file '{filteredPath}'. This file will be ignored."));
                    continue;
                }

                // The timestamp is parsed exactly with the invariant culture; a failure skips to
                // the next older file.
                string timestampString = fileNameArray[1];
                bool timestampParsed = DateTime.TryParseExact(timestampString, TimestampFormat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime timestamp);
                if (!timestampParsed)
                {
                    _logger.LogWarning(Invariant($"Could not parse timestamp in file '{filteredPath}'. This file will be ignored."));
                    continue;
                }

                _logger.LogInformation(Invariant($"Found device config ZIP for device '{deviceId}' and middleware '{target}' at path '{filteredPath}'."));

                // The name's timestamp is compared against UtcNow, so it is read as UTC. A ZIP six
                // days old gets a trigger request here and is still uploaded below.
                if (DateTime.UtcNow - timestamp > RefreshDeviceConfigAfterTime)
                {
                    _logger.LogInformation(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Device config ZIP for device '{0}' and middleware '{1}' is more than {2} days old. Will create a trigger file if one does not exist to request a new config for next time the job runs.", deviceId, target, RefreshDeviceConfigAfterTime.TotalDays));
                    CreateTriggerFile(deviceConfigDirectory, deviceId);
                }

                IReadOnlyList<byte> fileContents = _fileSystem.ReadFileBytes(filteredPath);

                _logger.LogInformation(Invariant($"Uploading device config ZIP file at path: {filteredPath}"));
                JobHelpers.UploadBlob(_logger, fileContents.ToArray(), Command);

                // Only the first usable ZIP is uploaded; older ones are left untouched.
                return;
            }

            _logger.LogInformation(Invariant($"No device config ZIP was found for device '{deviceId}' and middleware '{target}'. Will create trigger file if one does not exist."));

            // Both branches throw, so a target with no usable ZIP always counts as a failure in
            // Run. Only the message shows whether a trigger was newly written.
            if (CreateTriggerFile(deviceConfigDirectory, deviceId))
            {
                throw new InvalidOperationException(
                    Invariant($"No device config ZIP was found for device '{deviceId}' and middleware '{target}'. Device trigger file '{deviceId}' was created."));
            }

            throw new InvalidOperationException(
                Invariant(
                    $"No device config ZIP was found for device '{deviceId}' and middleware '{target}'. Device trigger file '{deviceId}' was found, so a new trigger was not created."));
        }

        private static string GenerateFileSafeDeviceId(string deviceId)
        {
            // Windows does not allow colons in file names, so replace all colons with dashes.
            deviceId = deviceId.Replace(":", "-");
            return deviceId;
        }

        private string GetDeviceConfigPath(Middleware target)
        {
            // Built afresh on each call from the persisted data store.
            MartinConfiguration martinConfiguration =
                new MartinConfiguration(_persistedDataFactory.GetPersistedDataStore(PersistedDataTypes.MartinData));
            IMiddlewareMetadata middlewareDateHandler =
                MiddlewareDataCollector.GetMetadataHandler(target, _serviceInfo, martinConfiguration);

            // This location is both the directory searched for ZIPs and the place trigger files
            // go.
            return middlewareDateHandler.PalDeviceConfigLocation;
        }

        private bool CreateTriggerFile(string directory, string deviceId)
        {
            // The search pattern is the bare device ID. Only a file with exactly that name and no
            // extension counts as an existing trigger.
            IReadOnlyList<string> existingFiles = _fileSystem.GetFilesFromDirectory(directory, deviceId);
            
            // There's already an existing file, don't overwrite it.
            if (existingFiles.Count > 0)
            {
                return false;
            }

            _fileSystem.CreateFileWithContents(directory, deviceId, Array.Empty<byte>());
            // true means a new empty trigger was written; false means one was already present.
            return true;
        }
    }
}
