/*
 * Replaces a middleware's PAL files with those from a downloaded payload. Targets are parsed from
 * the command when the job is built. Run downloads the blob once; then, for each target, it
 * validates the payload, takes the PAL update barrier in persisted data, and while holding the
 * barrier backs up the PAL directory and copies the payload in. The barrier is released in a
 * finally block, so a failed copy still tears it down. If the barrier cannot be set up, that
 * target is skipped without an error.
 */
using PellaRen.Common;
using PellaRen.Common.Services;
using PellaRen.RemoteUpdateCore.Commands;
using PellaRen.RemoteUpdateCore.Configuration;
using PellaRen.RemoteUpdateCore.Exceptions;
using PellaRen.RemoteUpdateCore.Utilities;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using PellaRen.RemoteUpdateCore.MiddlewareMetadata;
using Newtonsoft.Json;
using MartinConfiguration = PellaRen.RemoteUpdateCore.MiddlewareMetadata.MartinConfiguration;
using PellaRen.RemoteUpdateCore.Models;

namespace PellaRen.RemoteUpdateCore.Jobs
{
    public class UpdatePalJob : ACommandJob
    {
        private readonly IServiceInfo _serviceInfo;
        private readonly IFileSystem _fileSystem = FileSystem.Singleton;
        private readonly ILogger _logger;
        private readonly RusConfiguration _rusConfiguration;
        private readonly MartinConfiguration _martinConfiguration;
        private readonly IPalPersistedData _palPersistedData;
        /// <summary>
        /// Wait limit passed both when the barrier is set up and when it is torn down: 10 * 1000 =
        /// 10,000.
        /// </summary>
        private const int PalPackageUpdateLockWaitTimeout = 10 * 1000;
        /// <summary>
        /// Written into each backup copy, with the backup's tick suffix as its content, to mark the
        /// folder as a PAL backup.
        /// </summary>
        public const string BACKUP_INDICATOR_FILE = "rus.palBackup";

        public Middleware[] Targets { get; private set; }

        public UpdatePalJob(
            RusConfiguration rusConfiguration,
            IServiceInfo serviceInfo,
            ILogger logger,
            MartinConfiguration martinConfguration,
            IPalPersistedData palPersistedData,
            Command command) :
            base(command)
        {
            _palPersistedData = palPersistedData;
            _martinConfiguration = martinConfguration;
            _rusConfiguration = rusConfiguration;
            _logger = logger;
            _serviceInfo = serviceInfo;
            // Targets are fixed at construction. The command parameters are passed to the parser
            // together with a one-element array holding Middleware.Susanna.
            ParseTargets(command?.Parameters);
        }

        private void ParseTargets(CommandParameter commandParameter) =>
            Targets = CommandParser.GetMiddlewareTargets(commandParameter, new[] { Middleware.Susanna });

        public override IJob[] Run(CancellationToken tokenSource)
        {
            // One download serves every target, so all targets receive the same files.
            var payloadDirectoryInfo = new DirectoryInfo(JobHelpers.DownloadBlob(Command, _rusConfiguration.BlobDirectoryPath, _logger, false, false));
            foreach (Middleware middleware in Targets)
            {
                JobHelpers.CheckCancelAndThrow(tokenSource);
                IMiddlewareMetadata handler = MiddlewareDataCollector.GetMetadataHandler(middleware, _serviceInfo, _martinConfiguration);
                // Validation runs once per target, because the PAL filter comes from each target's
                // handler, and it runs before the barrier is taken.
                ValidatePayloadContent(handler, payloadDirectoryInfo, Command);
                if (PalLocking.SetupPalPackageUpdateBarrier(_palPersistedData, PalPackageUpdateLockWaitTimeout))
                {
                    try
                    {
                        OverwritePalDirectoryFiles(handler, payloadDirectoryInfo);
                    }
                    finally
                    {
                        PalLocking.TearDownPalPackageUpdateBarrier(
                            _palPersistedData,
                            PalPackageUpdateLockWaitTimeout,
                            _logger,
                            Command);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A valid payload has no subfolders and at least one file that matches the handler's PAL
        /// filter and is not a .palpkg file. Both kinds of failure, and any error while listing the
        /// folder, are rethrown wrapped in PayloadValidationFailedException naming the command id.
        /// </summary>
        private static void ValidatePayloadContent(
            IMiddlewareMetadata mwMetadata,
            DirectoryInfo payloadDirectoryInfo,
            Command command)
        {
            try
            {
                if (payloadDirectoryInfo.GetDirectories().Length != 0)
                {
                    throw new Exception(
                        $"Blob contains unexpected subdirectories");
                }

                if (payloadDirectoryInfo.GetFiles().Count(f =>
                !f.Extension.Equals(".palpkg", StringComparison.OrdinalIgnoreCase) &&
                        WildCardMatching.IsMatch(f.Name, mwMetadata.PalFilter)) == 0)
                {
                    throw new Exception(
                        $"Blob does not contain a .dat file that matches the pattern {mwMetadata.PalFilter}");
                }
            }
            catch (Exception ex)
            {
                throw new PayloadValidationFailedException(
                    $"Payload validation failed for command {command.Id}", ex);
            }
        }

        private void OverwritePalDirectoryFiles(
            IMiddlewareMetadata mwMetadata,
            DirectoryInfo payloadDirectoryInfo)
        {
            // The PAL folder is the folder that holds the PAL profile file.
            DirectoryInfo palDirectoryPath = new FileInfo(mwMetadata.PalProfileLocation).Directory;
            // UTC ticks form the backup suffix, so a folder named Pal is copied to a sibling such
            // as Pal_<ticks>.
            string backupSuffix = DateTime.UtcNow.Ticks.ToString();
            string backupLocation = Path.Combine(
                palDirectoryPath.Parent.FullName,
                $"{palDirectoryPath.Name}_{backupSuffix}");

            // The copy may not go into an existing folder, and the backup is complete before any
            // file in the PAL folder is overwritten.
            _fileSystem.CopyDirectory(
                palDirectoryPath,
                backupLocation,
                allowExistingDestination: false);
            File.WriteAllText(Path.Combine(backupLocation, BACKUP_INDICATOR_FILE), backupSuffix);
            _logger.LogInformation($"PAL directory is backed up to " + backupLocation);

            var palPkgFilesToBeCopied = new List<FileInfo>();
            // Files that do not match the PAL filter are copied at once, overwriting same-named
            // files; matching files are held back for the second pass.
            foreach (var fileInfo in payloadDirectoryInfo.GetFiles())
            {
                if (WildCardMatching.IsMatch(fileInfo.Name, mwMetadata.PalFilter))
                {
                    palPkgFilesToBeCopied.Add(fileInfo);
                    continue;
                }

                File.Copy(
                    $"{fileInfo.FullName}",
                    Path.Combine(palDirectoryPath.FullName, Path.GetFileName(fileInfo.Name)),
                    true);
                _logger.LogDebug($"Copied PAL file {fileInfo.FullName} to {palDirectoryPath.FullName}");
            }

            // copy the files matching the PAL filter last to reduce the chance the middleware picks up the update
            // before all files have been copied
            foreach (var fileInfo in palPkgFilesToBeCopied)
            {
                File.Copy(
                    $"{fileInfo.FullName}",
                    Path.Combine(palDirectoryPath.FullName, Path.GetFileName(fileInfo.Name)),
                    true);
                _logger.LogDebug($"Copied PAL file {fileInfo.FullName} to {palDirectoryPath.FullName}");
            }
        }
    }
}
