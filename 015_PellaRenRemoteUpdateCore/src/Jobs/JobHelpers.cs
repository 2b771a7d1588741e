/*
 * Shared steps for jobs: a cancellation check that throws, and download and validation of a
 * command's request payload into a fresh scratch directory. It also uploads bytes to a command's
 * response location and offers a per-middleware config file lookup.
 */
using System;
using System.Threading;
using PellaRen.Common;
using PellaRen.Common.Storage;
using PellaRen.RemoteUpdateCore.Exceptions;
using PellaRen.RemoteUpdateCore.MiddlewareMetadata;
using PellaRen.RemoteUpdateCore.Models;
using PellaRen.RemoteUpdateCore.Storage;
using Microsoft.Extensions.Logging;
using IFileInfo = ConfigFileUpdates.CA.IFileInfo;

namespace PellaRen.RemoteUpdateCore.Jobs
{
    public static class JobHelpers
    {
        public static void CheckCancelAndThrow(CancellationToken tokenSource)
        {
            if (tokenSource.IsCancellationRequested)
            {
                // Thrown without the token, so callers see a plain OperationCanceledException.
                throw new OperationCanceledException();
            }
        }

        public static string DownloadBlob(Command command, string blobWorkingDirectory, ILogger logger,
            bool verifySignature, bool expectExecute)
        {
            try
            {
                // Create unique folder under our working directory
                var timeStamp = DateTime.UtcNow.Ticks.ToString();
                // The folder is named after the current UTC tick count. An existing folder with
                // that name is deleted first, so each download starts empty.
                var scratchDirectory = LocalStorageBlobHandler.CreateWorkingBlobDirectory(blobWorkingDirectory,
                    timeStamp, deleteIfExists: true);
                var storageType = StorageFactory.GetStorageType(command.Request.StorageTypeId);

                // Every storage type except FileSet carries one archive at Request.Location. It is
                // downloaded to a file named with the same tick value inside the scratch folder.
                if (storageType != StorageType.FileSet)
                {
                    var blobZip = System.IO.Path.Combine(scratchDirectory, timeStamp);
                    var uri = new Uri(command.Request.Location);
                    logger.LogTrace($"Downloading blob from {uri}");
                    // Allow task to pull the blob down
                    var storager = StorageFactory.GetRemoteStorageHandler(storageType);
                    storager.DownloadFile(uri, blobZip);
                    // Validation always checks the request hash, and checks the signature as well
                    // only when verifySignature is true.
                    logger.LogDebug("Blob downloaded to location " + blobZip);
                    // Validate and extract.
                    return UriGroupDownloader.ValidateAndExtractPayload(blobZip, command.Request.Hash,
                        command.Request.Signature, command.Id, logger, verifyHashOnly: !verifySignature);
                }

                // FileSet requests instead list individual files in Request.Files, and each is
                // fetched into the scratch folder. expectExecute is passed through.
                return UriGroupDownloader.DownloadFileRecords(command.Request.Files, logger, command.Id,
                    scratchDirectory, expectExecute);
            }
            catch (PayloadValidationFailedException)
            {
                // Validation and download failures propagate unchanged so callers can tell them
                // apart. Any other exception becomes a PayloadDownloadFailedException carrying the
                // command ID.
                throw;
            }
            catch (PayloadDownloadFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new PayloadDownloadFailedException("Failed to download data for command " + command.Id, e);
            }
        }

        public static void UploadBlob(ILogger logger, byte[] data, Command command)
        {
            // The Uri constructor throws for a missing or malformed location before any storage
            // handler is created.
            var uploadUri = new Uri(command.Response.Location);
            logger.LogTrace($"Uploading blob to {uploadUri}");
            // The storage type comes from the Response's StorageTypeId, which may differ from the
            // one used for downloads.
            StorageFactory.GetRemoteStorageHandler(
                    StorageFactory.GetStorageType(command.Response.StorageTypeId))
                .UploadFile(uploadUri, data);

            logger.LogDebug($"Blob uploaded to {uploadUri}");
        }

        public static IFileInfo[] GetConfigFilesForMiddleware(Middleware application)
        {
            // Each of the nine listed middleware values yields an empty array. Any other value
            // yields null, so callers must treat null differently from "no files".
            switch (application)
            {
                case Middleware.Susanna:
                    return Array.Empty<IFileInfo>();
                case Middleware.Figaro:
                    return Array.Empty<IFileInfo>();
                case Middleware.RemoteUpdateService:
                    return Array.Empty<IFileInfo>();
                case Middleware.Antonio:
                    return Array.Empty<IFileInfo>();
                case Middleware.Crowley:
                    return Array.Empty<IFileInfo>();
                case Middleware.OperaFigaro:
                    return Array.Empty<IFileInfo>();
                case Middleware.Kirby:
                    return Array.Empty<IFileInfo>();
                case Middleware.Martin:
                    return Array.Empty<IFileInfo>();
                case Middleware.PATPlugin:
                    return Array.Empty<IFileInfo>();
                default:
                    return null;
            }
        }
    }
}
