/*
 * Writes firmware and configuration files to a device from a zipped package, a control file or a
 * single byte array. The static entry points check firmware-write support, open a device session,
 * run the transfer and close the session only on success. A control file is read through
 * ScrapeMFile into FileOperation entries, which TransferFiles writes in order while showing
 * progress text on the device. An instance holds the block size chosen for one transfer and counts
 * config writes in PendingCfsWrites, which the static callers read afterwards to decide whether to
 * commit the session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using MsrLib;
using MsrLib.Logging;
using RamLib.Compatability;
using RamLib.FileOperations;

namespace RamLib
{
	class RamFileManager
	{
        /// <summary>
        /// Default write block size; FAST_CHUNK_SIZE replaces it when the device or its installed
        /// RA1 file is fast-write capable.
        /// </summary>
        private static int CHUNK_SIZE = 1024;
        private static int FAST_CHUNK_SIZE = 16377;
		
		private IRamDeviceFileManager _device;
		private readonly IMsrLogger _logger;
        /// <summary>
        /// Set by TransferFiles when only the fast-write RA1 file was sent; TransferFilesToDevice
        /// then throws after the transfer so the full package can be sent on a retry.
        /// </summary>
        public bool ForceFailForFastWrite { get; private set; }

		/// <summary>
		/// Starts at CHUNK_SIZE and is raised to FAST_CHUNK_SIZE inside TransferFiles before any
		/// file is written.
		/// </summary>
		internal int CurrentChunkSize = CHUNK_SIZE;
		/// <summary>
		/// Counts config files written successfully; a nonzero value makes TransferFilesToDevice
		/// call CommitSession even when the transfer fails or throws.
		/// </summary>
		public int PendingCfsWrites;

		public RamFileManager(IRamDeviceFileManager device, IMsrLogger logger)
		{
			_device = device;
			_logger = logger;
		}

        /// <summary>
        /// Extracts every zip entry under a fresh temp folder and returns that folder's path; the
        /// caller deletes it.
        /// </summary>
        internal static string UnzipPackage(byte[] bytes)
        {
            var tmpFolder = Path.GetTempFileName();
            // GetTempFileName creates an empty file, so it is removed to let the same unique path
            // be used as a directory.
            File.Delete(tmpFolder);
            // The trailing separator makes the prefix check below reject sibling paths that only
            // start with the same folder name followed by more characters.
            var rootPath = Path.GetFullPath(tmpFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (var s = new ZipInputStream(new MemoryStream(bytes)))
            {
                ZipEntry theEntry;
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    var directoryName = theEntry.Name;
                    var data = new byte[4096];
                    var path = Path.GetFullPath(Path.Combine(tmpFolder, directoryName));
                    // Entry names with ".." segments or rooted paths resolve outside rootPath and
                    // abort the whole extraction.
                    if (!path.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("Package entry lies outside the extraction folder: " + directoryName);
                    }
                    var dirName = Path.GetDirectoryName(path);
                    if (dirName.Length > 0)
                    {
                        Directory.CreateDirectory(dirName);
                    }
                    // Entries whose name ends in a separator have an empty file name; their
                    // directory was already created above.
                    if (Path.GetFileName(path).Length == 0)
                    {
                        // name is equal to folder only.
                        continue;
                    }
                    using (var streamWriter = File.Create(path))
                    {
                        // Copies the current entry's decompressed bytes through the 4096-byte
                        // buffer.
                        StreamUtils.Copy(s, streamWriter, data);
                    }
                }
            }
            return tmpFolder;
        }

	    /// <summary>
	    /// With a single "*.m*" match that file is returned. With several, only paths containing
	    /// the device's Hardware string count, and the result is null unless exactly one remains.
	    /// </summary>
	    internal static string GetUpdateFile(IRamDeviceFileManager device, string packageFolder)
	    {
			var mFormattedFile = Directory.GetFiles(packageFolder, "*.m*");
	        if (mFormattedFile.Length == 0)
	        {
	            return null;
	        }
			if (mFormattedFile.Length > 1)
			{
				var filesMatchingDevice = mFormattedFile.Where(f => f.Contains(device.CompatibilityMode.Hardware)).ToList();
		
				if (filesMatchingDevice.Count == 0)
				{
					return null;
				}
				if (filesMatchingDevice.Count > 1)
				{
				    device.Log(MsrLogLevel.Information, "Multiple M files found, aborting file write.");
				    return null;
				}
				return filesMatchingDevice[0];
			}
			return mFormattedFile[0];
	    }

		/// <summary>
		/// Returns false without unzipping when the device lacks firmware write. Otherwise the
		/// extracted folder is deleted in the finally block whether the transfer succeeds, fails or
		/// throws.
		/// </summary>
		public static bool TransferFilesToDevice(IRamDeviceFileManager device, IMsrLogger logger, byte[] zipFile)
		{
			if (!device.CompatibilityMode.SuportsFirmwareWrite)
			{
                logger.LogMessage(MsrLogLevel.Error, "Device does not support firmware write.");
				return false;
			}

			var firmwareReleaseFolder = UnzipPackage(zipFile);
			try
			{
			    var mFormattedFile = GetUpdateFile(device, firmwareReleaseFolder);
		        
			    if (mFormattedFile == null)
			    {
			        logger.LogMessage(MsrLogLevel.Information, "No compatible M file found in the package.");
			        return false;
			    }
		        return TransferFilesToDevice(device, logger, mFormattedFile);
			}
			finally
			{
			    Directory.Delete(firmwareReleaseFolder, true);
			}
		}

        /// <summary>
        /// Transfers every file listed in a control file within one device session.
        /// </summary>
        internal static bool TransferFilesToDevice(IRamDeviceFileManager device, IMsrLogger logger, string controlFile)
        {
            if (!device.CompatibilityMode.SuportsFirmwareWrite)
            {
                logger.LogMessage(MsrLogLevel.Error, "Device does not support firmware write.");
                return false;
            }
            RamFileManager fileManager = null;
			try
			{
			    fileManager = new RamFileManager(device, logger);

				device.OpenSession();
				var result = fileManager.TransferFiles(controlFile);
				if (result)
				{
					// The session is closed only after a successful transfer; on failure only the
					// commit in the finally block runs.
					device.CloseSession();
				}
			    if (fileManager.ForceFailForFastWrite)
			    {
                    // Thrown after the RA1-only transfer so the caller sees a failure and can run
                    // the full package again, now with fast write available.
                    throw new Exception("Failure forced to allow fast write to enable and perform a retry.");
			    }
				return result;
			}
			finally
			{
			    // Runs even when an exception is thrown, so config files already written get
			    // committed.
			    if (fileManager != null && fileManager.PendingCfsWrites > 0)
			    {
			        device.CommitSession();
			    }
			}
        }

		/// <summary>
		/// Writes one config file from memory. The block size follows the device's fast-write
		/// support, and CommitSession runs in every case, including a failed write.
		/// </summary>
		public static bool TransferFileToDevice(IRamDeviceFileManager device, IMsrLogger logger, string name, byte[] data)
		{
			if (!device.CompatibilityMode.SuportsFirmwareWrite)
			{
			    logger.LogMessage(MsrLogLevel.Error, "Device does not support firmware write.");
				return false;
			}
			try
			{
			    device.OpenSession();
                var fileManager = new RamFileManager(device, logger);
			    var chunkSize = device.CompatibilityMode.SupportsFastFileWrite ? FAST_CHUNK_SIZE : CHUNK_SIZE;
				var result = device.WriteTetraConfigFile(name, chunkSize, data, null, null);
			    if (result)
			    {
			        device.CloseSession();
			    }
				return result;
			}
			finally
			{       
                device.CommitSession();
			}
		}

        /// <summary>
        /// Entries are resolved relative to the control file's own folder, and a missing entry
        /// throws.
        /// </summary>
        internal List<FileOperation> ScrapeMFile(string mFormattedFile)
        {
            string basePath = Path.GetDirectoryName(mFormattedFile);
            var mFileLines = File.ReadAllLines(mFormattedFile);
            return ScrapeMFile(basePath, mFileLines, true);
        }

        /// <summary>
        /// Builds one FileOperation per listed file. Lines starting with ';' and blank lines are
        /// skipped. "-epackage" switches later entries to FileType.Config and "-eimport" switches
        /// them back to FileType.Host, which is also the starting type; these directives match
        /// regardless of case and surrounding spaces.
        /// </summary>
        internal List<FileOperation> ScrapeMFile(string basePath, string[] mFileLines, bool throwOnNotExists)
        {
            var fileType = FileType.Host;
            var ops = new List<FileOperation>();
            foreach (var line in mFileLines)
            {
                if (line.Trim().StartsWith(";") || string.IsNullOrEmpty(line.Trim()))
                {
                    continue;
                }
                if (line.Trim().ToLower().Equals("-epackage"))
                {
                    fileType = FileType.Config;
                    continue;
                }
                if (line.Trim().ToLower().Equals("-eimport"))
                {
                    fileType = FileType.Host;
                    continue;
                }

                // The untrimmed line is used as the relative path, so any leading or trailing
                // spaces stay in the name.
                var fullFilePath = Path.Combine(basePath, line);
                FileInfo fileInfo = new FileInfo(fullFilePath);
                // A missing file is kept with size -1 when throwOnNotExists is false.
                var length = -1L;
                if (!fileInfo.Exists)
				{
				    _logger.LogMessage(MsrLogLevel.Error, "Missing File from package: {0}", line);
				    if (throwOnNotExists)
				    {
				        throw new MsrFailureException("ScrapeMFile(): File in firmware package does not exist, aborting package download."); 
				    }
				}
				else
				{
				    length = fileInfo.Length;
				}
                ops.Add(new FileOperation(fileInfo.Name, fullFilePath, fileType, length));
            }
            return ops;
        }

        private void DisplayStatusOnDevice(ushort line, string message, params object[] args)
        {
            _device.DisplayText(line, string.Format(message, args));
        }

        /// <summary>
        /// Writes each operation in order and returns false at the first failed write, so later
        /// files are not sent.
        /// </summary>
        public bool TransferFiles(IEnumerable<FileOperation> ops)
		{
            _logger.LogMessage(MsrLogLevel.Verbose, "Starting Transfer of package, total bytes: {0}", ops.Sum(p => p.Size));
            var existingConfigFiles = _device.ListConfigFilesTetra();

            if (!_device.CompatibilityMode.SupportsFastFileWrite)
            {
                //Sniff the push file for the fast write ability and push that firmware
                //then abort if fast write is not enabled, automatically retry as long as the file exists...
                string primaryKey = existingConfigFiles.Keys.FirstOrDefault(o => o.EndsWith("_RA1.P3A"));
                // The installed RA1 file is looked up among the device's config file names and the
                // package's RA1 file among the target names; both are matched by the "_RA1.P3A"
                // suffix.
                FileOperation targetRA = ops.FirstOrDefault(o => o.TargetName.EndsWith("_RA1.P3A"));
                // If the installed RA1 file is already fast-write capable, the fast block size is
                // used even though the device's compatibility mode does not report it.
                if (primaryKey != null && IsFastWriteCompatible(primaryKey))
                {
                    _device.Log(MsrLogLevel.Information, "Fast write compatible RA1 version detected, upgrading block size.");
                    CurrentChunkSize = FAST_CHUNK_SIZE;
                }
                else
                {
                    //if the file exists in the package then we need to push it first because it will invalidate the package
                    if (ops.Count() > 1 && targetRA != null && IsFastWriteCompatible(targetRA.TargetName))
                    {
                        _device.Log(MsrLogLevel.Information, "Fast write not detected, pushing fast write enabled RA1 file to device before full transfer.");
                        // The operation list is cut to the RA1 file alone, and the flag makes the
                        // caller fail afterwards so the full package is sent on a retry. A package
                        // with a single operation is sent whole at the normal block size.
                        ops = ops.Where(o => o.TargetName == targetRA.TargetName);
                        ForceFailForFastWrite = true;
                    }
                }
            }
            else
            {
                _device.Log(MsrLogLevel.Information, "Device firmware version is fast write capable, upgrading block size.");
                CurrentChunkSize = FAST_CHUNK_SIZE;
            }
            long byteProgress = 0;
			// Totals are taken after any narrowing, so progress covers only the files actually
			// sent.
			long totalBytes = ops.Sum(o => o.Size);
			int transferCount = 1;
			var totalFileCount = ops.Count();

            this.DisplayStatusOnDevice(1, "File {0} of {1}", transferCount, totalFileCount);
			this.DisplayStatusOnDevice(2, "{0}", (((double)byteProgress / totalBytes).ToString("P")));

			foreach (var file in ops)
			{
				_logger.LogMessage(MsrLogLevel.Verbose, "Uploading File {0} of {1};", transferCount, totalFileCount);
				
				switch (file.FileType) 
				{
					case FileType.Config:
						
						// Config files get a date-stamped name not already on the device, so an
						// existing file with the same base name is not overwritten.
						var targetFileName = GetUniqueName(new FileInfo(file.SourcePath), existingConfigFiles.Keys);
						// The lambdas capture transferCount and byteProgress, so the text reflects
						// the current file. b is the number of bytes written within that file and
						// is added to the bytes of the files already completed.
						if (!_device.WriteTetraConfigFile(file.SourcePath, targetFileName, CurrentChunkSize, file.Size, () => { this.DisplayStatusOnDevice(1, "File {0} of {1}", transferCount, totalFileCount); }, (b) => { this.DisplayStatusOnDevice(2, "{0}", (((double)byteProgress + b) / totalBytes).ToString("P")); }))
						{
							return false;
						}
                        // Counted only after a successful write, so a failed config write does not
                        // by itself trigger a commit.
                        PendingCfsWrites++;
						break;
					case FileType.Host:
						// Host files are loaded wholly into memory and written under their own
						// name.
						if (!_device.WriteFile(file.TargetName, File.ReadAllBytes(file.SourcePath), true, () => { _device.DisplayText(1, string.Format("File {0} of {1}", transferCount, totalFileCount)); }, (b) => { this.DisplayStatusOnDevice(2, string.Format("{0}", (((double)byteProgress + b) / totalBytes).ToString("P"))); }, () => {}))
						{
							return false;
						}
						break;
				}

				transferCount++;
				// Advances by the size recorded when the control file was read, not by the count
				// of bytes actually written.
				byteProgress += file.Size;
                this.DisplayStatusOnDevice(2, "{0}", (((double)byteProgress / totalBytes).ToString("P")));
			}
			return true;
		}
		
        /// <summary>
        /// Takes the last four characters of the part before the first underscore as a version. For
        /// example, a part ending in "2133" gives Version 21.33, whose major matches the
        /// development minimum for SupportsFastFileWrite; CompareTo then returns 0, so the file
        /// counts as compatible.
        /// </summary>
        private bool IsFastWriteCompatible(string rafile)
        {
            var filedef = rafile.Split('_');
            string verString = filedef[0];
            if (verString.Length < 8) //assume routing harness file being RECAFC##_YYMM
            {
                return false;
            }
            string version = verString.Substring(verString.Length - 4);
            var ver = RamVersion.GetComparableDotVersion(version);
            return RamVersion.SupportsFastFileWrite.IsCompatible(ver);
        }

        internal bool TransferFiles(string mFormattedFile)
		{
			var ops = ScrapeMFile(mFormattedFile);
			return TransferFiles(ops);
		}

		/// <summary>
		/// Inserts a yyyyMMdd stamp of the local date before the extension, so "A.P3A" becomes "A",
		/// then the stamp, then ".P3A". If that name exists, "_1", "_2" and so on are added after
		/// the stamp until a free name is found.
		/// </summary>
		internal static string GetUniqueName(FileInfo info, IEnumerable<string> existingFiles)
		{
			var targetFileName = info.Name.Replace(info.Extension, DateTime.Now.ToString("yyyyMMdd") + info.Extension);
			if (existingFiles.Contains(targetFileName))
			{
				int count = 1;
				//this is the unlikely possibility that the file with the date exists
				while (existingFiles.Contains(targetFileName))
				{
					targetFileName = info.Name.Replace(info.Extension, DateTime.Now.ToString("yyyyMMdd") + "_" + count + info.Extension);
					count++;
				}
			}
			return targetFileName;
		}

        /// <summary>
        /// Splits a byte array into chunkSize pieces; for example, 2,500 bytes with a size of 1,024
        /// gives pieces of 1,024, 1,024 and 452 bytes.
        /// </summary>
        internal static List<byte[]> GetFileChunks(byte[] contents, int chunkSize)
        {
            using (var reader = new MemoryStream(contents))
            {
                return GetFileChunks(reader, chunkSize);
            }
        }

		/// <summary>
		/// The chunk list is built in full before the stream is disposed.
		/// </summary>
		internal static IEnumerable<byte[]> GetFileChunks(string path, int chunkSize)
		{
		    using (var reader = new FileStream(path, FileMode.Open))
		    {
                return GetFileChunks(reader, chunkSize);
            }
		}

        /// <summary>
        /// Each buffer is sized from the remaining length, so only the last one can be shorter, and
        /// a stream of length 0 yields an empty list. The remaining length is the stream's Length
        /// minus the bytes read so far, so the stream is expected to start at position 0.
        /// </summary>
        internal static List<byte[]> GetFileChunks(Stream reader, int chunkSize)
        {
            var buffers = new List<byte[]>();
            int totalBytes = 0;
            while (reader.CanRead)
            {
                // buffSize is a long because reader.Length is one; it is 0 once every byte has
                // been read.
                var buffSize = Math.Min(chunkSize, reader.Length - totalBytes);
                if (buffSize == 0) //file completely read.
                {
                    break;
                }
                //create the buffer.
                byte[] buffer = new byte[buffSize];
                //read the file
                int bytesRead = reader.Read(buffer, 0, buffer.Length);
                // A read that returns no bytes ends the loop, so a partially filled last buffer is
                // not added.
                if (bytesRead <= 0)
                {
                    //this should never happen, but closing the stream on it.
                    break;
                }
                totalBytes += bytesRead;
                //add the buffer to the list.
                buffers.Add(buffer);
            }
            return buffers;
        }
    }
}
