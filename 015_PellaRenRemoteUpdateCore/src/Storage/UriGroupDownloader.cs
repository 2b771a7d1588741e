/*
 * Downloads the files listed in a command request, verifies each by hash and signature, and
 * unpacks zip payloads beside the downloaded file. DownloadFileRecords validates the whole record
 * list, then for each record TryDownloads walks its locations through TryDownload until one saves
 * a file. The record's operation type then picks how the saved file is validated and whether it is
 * extracted. ValidatePayload relies on FileRequiresSignature to decide whether a hash alone is
 * enough or a signature is also required. The path handed back points at the execute payload's
 * folder or file when there is one, otherwise at the working directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using PellaRen.Common;
using PellaRen.RemoteUpdateCore.Commands;
using PellaRen.RemoteUpdateCore.Exceptions;
using PellaRen.RemoteUpdateCore.Models;
using Microsoft.Extensions.Logging;

namespace PellaRen.RemoteUpdateCore.Storage
{
    public static class UriGroupDownloader
    {
        /// <summary>
        /// Returns the final path of the directory containing files contained in the file record.
        /// </summary>
        /// <param name="fileRecords"></param>
        /// <param name="logger"></param>
        /// <param name="commandId"></param>
        /// <param name="workingBlobDirectoryPath"></param>
        /// <param name="expectExecute"></param>
        /// <returns></returns>
        /// <exception cref="PayloadDownloadFailedException">When files record list is missing or the operation type(s) are unsupported</exception>
        public static string DownloadFileRecords(FileRecord[] fileRecords, ILogger logger, string commandId, string workingBlobDirectoryPath, bool expectExecute)
        {
            // All record checks run before any download, so a malformed list aborts with no files
            // written.
            if (fileRecords == null || fileRecords.Length == 0)
            {
                logger.LogError("Expected list of files for storageType 3, none found");
                throw new PayloadDownloadFailedException($"command/request/files");
            }

            if (fileRecords.Any(f => f.Locations == null || f.Locations.Length == 0))
            {
                logger.LogError("Expected list of locations for file, none found");
                throw new PayloadDownloadFailedException($"command/request/files/locations");
            }

            // Enum.IsDefined needs the integer to equal a declared OperationType value exactly.
            if (fileRecords.Any(f => !Enum.IsDefined(typeof(OperationType), f.Operation)))
            {
                logger.LogError("Unsupported operation found");
                throw new PayloadDownloadFailedException($"Unsupported operation found");
            }

            // an ExecuteHandler command should only contain one file with the Execute operation
            var executeOperationCount = fileRecords.Count(f => f.Operation == (int)OperationType.Execute);
            // With expectExecute, exactly one Execute record must exist and carry a non-blank
            // signature; without it, any Execute record is rejected.
            if (expectExecute)
            {
                if (executeOperationCount != 1)
                    throw new PayloadDownloadFailedException(
                        $"Exactly one file should be classified with the 'Execute' operation ({(int)OperationType.Execute})");

                // to enforce signature requirements at time of scheduling
                if (String.IsNullOrWhiteSpace(fileRecords.First(f => f.Operation == (int)OperationType.Execute).Signature))
                {
                    throw new PayloadValidationFailedException($"'signature' field required with the 'Execute' operation ({(int)OperationType.Execute})");
                }
            }
            else if (!expectExecute && executeOperationCount > 0)
            {
                throw new PayloadDownloadFailedException(
                    $"'Execute' operation not expected");
            }

            // Starts as the working directory and is replaced only by a non-blank path from
            // TryDownloads, which only Execute records produce; Unpack and Noop return null and
            // leave it unchanged.
            var finalExtractPath = workingBlobDirectoryPath;
            foreach (var fileRecord in fileRecords)
            {
                var (downloadSuccessful, extractSubdirectory) = TryDownloads(fileRecord, logger, commandId, workingBlobDirectoryPath);

                if (!downloadSuccessful)
                {
                    // One record failing at every location stops the loop; files already saved for
                    // earlier records remain on disk.
                    throw new PayloadDownloadFailedException($"All download attempts for a file failed, aborting command {commandId}");
                }

                if (!string.IsNullOrWhiteSpace(extractSubdirectory))
                {
                    // if the command is an execute command... update the final extract path to point to the execute directory
                    finalExtractPath = extractSubdirectory;
                }
            }

            return finalExtractPath;
        }

        /// <summary>
        /// Evaluates file to determine if the executing binary will require a signature or not.  If the file is a zip, it
        /// extracts the contents and evaluates those contents.
        /// </summary>
        /// <param name="fileName">Path of the file to be evaluated</param>
        /// <returns>True if the file contents (or zip file contents) contain an msi, exe, or RemoteUpdateService.exe.config file.</returns>
        public static bool FileRequiresSignature(string fileName)
        {
            // Entry names of a zip go back through this method, so an .exe or .msi inside the
            // archive makes the archive itself need a signature.
            FileInfo fileInfo = new FileInfo(fileName);

            //if zip file... evaluate file contents
            if (fileInfo.Extension.Equals(".zip", StringComparison.InvariantCultureIgnoreCase))
            {
                if(Compression.GetFileNames(fileName).Any(entry => FileRequiresSignature(entry)))
                {
                    return true;
                }
            }
            else
            {
                // RemoteUpdateService and middleware is a special case...
                if (fileInfo.Extension.Equals(".exe", StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }

                if (fileInfo.Extension.Equals(".msi", StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            // special case ... middleware config file
            if (fileInfo.Name.ToUpperInvariant().Contains("RemoteUpdateService.exe.config".ToUpperInvariant()))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A non-empty hash must match. With verifyHashOnly, a verified hash is enough unless
        /// FileRequiresSignature says otherwise, and a missing hash is an error unless a signature
        /// is needed. Every other path requires a signature that verifies. E.g. verifyHashOnly with
        /// a good hash on a zip of .txt entries returns early, while a zip holding setup.exe also
        /// needs a signature. Other exceptions are wrapped in PayloadValidationFailedException.
        /// </summary>
        public static void ValidatePayload(string blobFilePath, string hash, string signature, string commandId, ILogger logger, bool verifyHashOnly = false)
        {
            try
            {
                if (!string.IsNullOrEmpty(hash))
                {
                    if (!Cryptography.VerifyHash(blobFilePath, hash))
                        throw new PayloadValidationFailedException($"Hash verification failed for blob {blobFilePath}");
                    logger.LogDebug($"Hash verified for blob {blobFilePath}");

                    if (verifyHashOnly && !FileRequiresSignature(blobFilePath))
                    {
                        return;
                    }
                }
                else
                {
                    // if this is an update with a packfile / nested packfile, we'll look for a signature instead
                    if (verifyHashOnly && !FileRequiresSignature(blobFilePath))
                    {
                        throw new PayloadValidationFailedException($"Missing hash for blob {blobFilePath}");
                    }
                }

                if (!string.IsNullOrEmpty(signature))
                {
                    if (!Cryptography.VerifySignature(blobFilePath, signature))
                        throw new PayloadValidationFailedException($"Signature verification failed for blob {blobFilePath}");
                    logger.LogDebug($"Signature verified for blob {blobFilePath}");
                }
                else
                {
                    throw new PayloadValidationFailedException($"Missing signature for blob {blobFilePath}");
                }
            }
            catch (PayloadValidationFailedException)
            {
                // Rethrown unchanged so the specific message is not buried under the generic one
                // below.
                throw;
            }
            catch (Exception e)
            {
                throw new PayloadValidationFailedException($"Payload validation failed for command {commandId}", e);
            }
        }

        /// <summary>
        /// Validation runs first and throws on failure, so an unverified archive is never unzipped;
        /// the result is the blob's own folder, or a subfolder of it when subdirectoryPath is
        /// given.
        /// </summary>
        public static string ValidateAndExtractPayload(
            string blobFilePath,
            string hash,
            string signature,
            string commandId,
            ILogger logger,
            string subdirectoryPath = null,
            bool verifyHashOnly = false)
        {
            ValidatePayload(blobFilePath, hash, signature, commandId, logger, verifyHashOnly);

            try
            {
                var saveDir = Path.GetDirectoryName(blobFilePath);
                if (!string.IsNullOrWhiteSpace(subdirectoryPath))
                {
                    saveDir = Path.Combine(saveDir, subdirectoryPath);
                }

                Compression.Unzip(blobFilePath, saveDir);
                logger.LogDebug($"Blob content extracted to directory {saveDir}");

                return saveDir;
            }
            catch (Exception e)
            {
                // Extraction errors surface as download failures, while validation errors escape
                // above as validation failures.
                throw new PayloadDownloadFailedException($"Payload download failed for command {commandId}", e);
            }
        }

        /// <summary>
        /// Returns defaultName when the header is absent, webHeaders is null, or no plain filename
        /// entry has a value.
        /// </summary>
        public static string RetrieveFileNameFromResponseHeaders(WebHeaderCollection webHeaders, string defaultName)
        {
            var contentDispositionHeader = webHeaders?.Get("Content-Disposition");
            if (!string.IsNullOrEmpty(contentDispositionHeader))
            {
                // Splits on both ';' and ',' and keeps the text after the first '='. Surrounding
                // quotes are stripped, so filename="a.zip" yields a.zip. Entries such
                // as filename* fail the exact "filename" check and are skipped.
                var headerParts = contentDispositionHeader.Split(';', ',');
                foreach (var headerPart in headerParts)
                {
                    if (headerPart.Trim().StartsWith("filename"))
                    {
                        var filename = headerPart.Split('=');
                        if (filename[0].Trim() == "filename")
                        {
                            // Only the text between the first and second '=' is kept, so
                            // filename=a=b.zip yields a.
                            if (filename.Length > 1 && filename[1].Trim().Length > 0)
                                return filename[1].Trim().Trim('"');
                        }
                    }
                }
            }

            return defaultName;
        }

        /// <summary>
        /// Attempts multiple downloads for a download location.  In the event that a location is bookended with two file types,
        /// the primary location is the second defined element.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="logger"></param>
        /// <param name="commandId"></param>
        /// <param name="workingBlobDirectoryPath"></param>
        /// <returns></returns>
        public static (bool downloadSuccess, string executeSubdirectory) TryDownloads(FileRecord file, ILogger logger, string commandId, string workingBlobDirectoryPath)
        {
            foreach (var uristring in file.Locations)
            {
                if (TryDownload(uristring, workingBlobDirectoryPath, logger, out var saveFile))
                {
                    var operationType = CommandParser.GetOperationType(file.Operation);
                    switch(operationType)
                    {
                        case OperationType.Unpack:
                            // Unpack extracts into the blob's own folder and reports no path, so
                            // DownloadFileRecords keeps its current final path.
                            bool verifyHashOnly = true;
                            ValidateAndExtractPayload(saveFile, file.Hash, file.Signature, commandId, logger, null, verifyHashOnly);
                            return (true, null);
                        case OperationType.Execute:
                            if (CanExtract(saveFile))
                            {
                                var executeSubdirectory = ValidateAndExtractPayload(saveFile, file.Hash, file.Signature, commandId, logger, subdirectoryPath: null, verifyHashOnly: false);
                                return (true, executeSubdirectory);
                            }
                            else
                            {
                                // Non-zip Execute payloads get full validation with verifyHashOnly
                                // false, so a signature is required even when the hash matches.
                                ValidatePayload(saveFile, file.Hash, file.Signature, commandId, logger);
                                // no need to extract - don't specify a subdirectory for execution
                                return (true, saveFile);
                            }
                        // Noop is validated under the same hash-only rules as Unpack but is not
                        // extracted.
                        case OperationType.Noop:
                            // no op case is only for software updates, which are captured and processed by the Software Updater Service
                            ValidatePayload(saveFile, file.Hash, file.Signature, commandId, logger, verifyHashOnly: true);
                            return (true, null);
                    }
                }
            }
            return (false, null);
        }

        /// <summary>
        /// Fetches the URI twice: DownloadData only to obtain response headers for a name, then
        /// DownloadFile to write the file. The name comes from Content-Disposition, else the local
        /// file name for file URIs, else a new GUID. Most errors are logged and return false, but
        /// PayloadDownloadFailedException for a duplicate name is rethrown.
        /// </summary>
        public static bool TryDownload(string uristring, string savePath, ILogger logger, out string saveLocation)
        {
            logger.LogTrace($"Attempting download from {uristring}");

            saveLocation = null;
            try
            {
                using (var webClient = new WebClient())
                {
                    // The proxy comes from a static setting on StorageFactory shared by every
                    // download.
                    if (StorageFactory.ProxyUrl != null)
                    {
                        webClient.Proxy = new WebProxy(StorageFactory.ProxyUrl);
                    }

                    var uri = new Uri(uristring);
                    string fileName = Guid.NewGuid().ToString();
                    if (uri.IsFile)
                    {
                        fileName = Path.GetFileName(uri.LocalPath);
                    }

                    webClient.DownloadData(uri);   // this call requires the http headers

                    // Path.GetFileName strips any directory part from the header name; blank, "."
                    // and ".." names keep the name chosen earlier.
                    var headerFileName = Path.GetFileName(RetrieveFileNameFromResponseHeaders(webClient.ResponseHeaders, fileName));
                    if (!string.IsNullOrWhiteSpace(headerFileName) && headerFileName != "." && headerFileName != "..")
                    {
                        fileName = headerFileName;
                    }

                    saveLocation = Path.Combine(savePath, fileName);

                    // The resolved parent must equal the save directory, compared
                    // case-insensitively with trailing separators trimmed. E.g. savePath C:\work
                    // with name a.zip resolves to C:\work\a.zip and passes, while a name resolving
                    // under C:\other is rejected. The exception lands in the catch-all and becomes
                    // a false return.
                    var saveDirectory = Path.GetDirectoryName(Path.GetFullPath(saveLocation));
                    var baseDirectory = Path.GetFullPath(string.IsNullOrEmpty(savePath) ? "." : savePath)
                        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    if (!string.Equals(saveDirectory?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), baseDirectory, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException($"File name '{fileName}' does not resolve inside {savePath}");
                    }
                    // Existing files are not overwritten; this exception escapes the catch-all and
                    // aborts the whole command instead of trying the next location.
                    if (File.Exists(saveLocation))
                    {
                        throw new PayloadDownloadFailedException(
                            "Multiple files found with the same name, all file names must be unique.");
                    }

                    webClient.DownloadFile(uri, saveLocation);

                    return true;
                }
            }
            catch (PayloadDownloadFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.LogWarning($"Failed to download from {uristring}: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Only the .zip extension, in any letter case, counts as extractable; file content is not
        /// inspected.
        /// </summary>
        public static bool CanExtract(string path)
        {
            var fileInfo = new FileInfo(path);
            if (fileInfo.Extension != null && fileInfo.Extension.ToLower().Equals(".zip"))
            {
                return true;
            }

            return false;
        }
    }
}
