/*
 * Turns app configuration into log retention settings, and then compresses and deletes old log
 * files for each base name. Files are ranked newest first by last write time. Files ranked at
 * CompressLogAfter or later are compressed, and files ranked at DeleteLogsAfter or later are
 * deleted, so both thresholds count files, not days. One manager runs a cleanup at most once every
 * 12 hours, under a lock. A failed run is retried up to three times.
 */
using System;
using System.Configuration;
using System.IO;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

namespace WelsaLor.Logging
{
    /// <summary>
    /// GetConfig fills the public fields with defaults and adjusts them. Code that builds this
    /// object by hand skips those adjustments.
    /// </summary>
    [Serializable]
    public class LogFileManagerConfig
    {
        public string LogDir;
        public CompressMode CompressMode;
        public int DeleteLogsAfter;
        public int CompressLogAfter;
        public string[] BaseNames;

        /// <summary>
        /// A null setting passes through, so the IsNullOrEmpty checks below treat a missing key and
        /// a blank key the same way.
        /// </summary>
        static string TrimString(string s)
        {
            if (s == null) return s;
            return s.Trim();
        }

        public static LogFileManagerConfig GetConfig()
        {
            LogFileManagerConfig cfg = new LogFileManagerConfig();

            var logDir = ConfigurationManager.AppSettings["logDir"];
            if (String.IsNullOrEmpty(logDir))
                logDir = "log";
            // Environment variables are expanded first. A path that is still relative, such as the
            // default "log", is then placed under the application base directory.
            logDir = Environment.ExpandEnvironmentVariables(logDir);
            if (!Path.IsPathRooted(logDir))
            {
                logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, logDir);
            }
            cfg.LogDir = logDir;

            var compressLogsAfter = TrimString(ConfigurationManager.AppSettings["compressLogsAfter"]);
            int iSetting;
            if (String.IsNullOrEmpty(compressLogsAfter))
            {
                cfg.CompressLogAfter = 7;
            }
            else
            {
                // A value that is present but not an integer throws, instead of falling back to
                // the default of 7.
                if (Int32.TryParse(compressLogsAfter, out iSetting))
                {
                    cfg.CompressLogAfter = iSetting;
                }
                else
                    throw new InvalidOperationException("The value for the compressLogsAfter configuration setting is invalid.");
            }
            // Zero or negative values become 1, so the newest file (rank 0) is never compressed.
            if (cfg.CompressLogAfter < 1) cfg.CompressLogAfter = 1;

            var deleteLogsAfter = TrimString(ConfigurationManager.AppSettings["deleteLogsAfter"]);
            if (String.IsNullOrEmpty(deleteLogsAfter))
            {
                cfg.DeleteLogsAfter = 365;
            }
            else
            {
                if (Int32.TryParse(deleteLogsAfter, out iSetting))
                {
                    cfg.DeleteLogsAfter = iSetting;
                }
                else
                    throw new InvalidOperationException("The value for the deleteLogsAfter configuration setting is invalid.");
            }

            var basenames = TrimString(ConfigurationManager.AppSettings["baseNames"]);
            if (String.IsNullOrEmpty(basenames))
            {
                cfg.BaseNames = new[] {"FCC-client"};
            }
            else
            {
                // Names may be separated by commas, semicolons or whitespace; each name becomes a
                // "name-*" file search in _cleanupLogs.
                cfg.BaseNames = basenames.Split(new[] {',', ';', ' ', '\t', '\r', '\n'});
            }

            // Keeps the compression range from being reversed. For example, compress 7 and delete
            // 3 become compress 7 and delete 7: files from rank 7 on are deleted and nothing is
            // compressed.
            if (cfg.DeleteLogsAfter < cfg.CompressLogAfter)
            {
                cfg.DeleteLogsAfter = cfg.CompressLogAfter;
            }

            var compressMode = TrimString(ConfigurationManager.AppSettings["logCompressMode"]);
            if (String.IsNullOrEmpty(compressMode))
            {
                // With no setting, Unix and macOS use gzip and other platforms use zip.
                if (Environment.OSVersion.Platform == PlatformID.MacOSX ||
                    Environment.OSVersion.Platform == PlatformID.Unix)
                    cfg.CompressMode = CompressMode.GZip;
                else
                    cfg.CompressMode = CompressMode.Zip;
            }
            else
            {
                compressMode = compressMode.ToLowerInvariant();
                switch (compressMode)
                {
                    // "auto", "compress" and "z" are accepted here, but CompressFile compresses
                    // nothing for these modes, so those files stay as they are until they are
                    // deleted.
                    case "auto":
                        cfg.CompressMode = CompressMode.Auto;
                        break;
                    case "zip":
                        cfg.CompressMode = CompressMode.Zip;
                        break;
                    case "gz":
                    case "gzip":
                        cfg.CompressMode = CompressMode.GZip;
                        break;
                    case "bzip2":
                    case "bz2":
                        cfg.CompressMode = CompressMode.BZip2;
                        break;
                    case "compress":
                    case "z":
                        cfg.CompressMode = CompressMode.Compress;
                        break;
                    default:
                        throw new InvalidOperationException("The value for the logCompressMode configuration setting is invalid.");
                }
            }

            return cfg;
        }
    }

    public sealed class LogFileManager {
        readonly LogFileManagerConfig _config;

        public LogFileManager(LogFileManagerConfig config) {
            _config = config;
        }

        /// <summary>
        /// Arguments are compared in reverse, which sorts the newest file to index 0.
        /// </summary>
        static int SortFileInfoByModifyTimeDesc(FileInfo a, FileInfo b) {
            return b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc);
        }

        /// <summary>
        /// Files already compressed in any mode are skipped so they are not compressed twice. The
        /// extension test ignores case.
        /// </summary>
        static bool IsCompressedFile(FileInfo f) {
            var fileExt = f.Extension.ToLowerInvariant();
            if (fileExt == ".zip" || fileExt == ".gz" || fileExt == ".z" || fileExt == ".bz2")
                return true;
            else
                return false;
        }

        /// <summary>
        /// Each compressor writes a new file next to the original, gives it the original's last
        /// write time so it keeps its rank in later sorts, and only then deletes the original.
        /// </summary>
        static void CompressToBZip2(FileInfo file, LogFileManagerConfig cfg) {
            // Appending ".bz2" keeps the "basename-" prefix, so the compressed file stays in the
            // same ranking and is later deleted by rank.
            var newFilename = file.FullName + ".bz2";
            using (var source = file.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var dest = new FileStream(newFilename, FileMode.Create, FileAccess.Write, FileShare.Read)) {
                BZip2.Compress(source, dest, false, 9);
            }
            var di = new FileInfo(newFilename);
            di.LastWriteTimeUtc = file.LastWriteTimeUtc;
            file.Delete();
        }

        static void CompressToGZip(FileInfo file, LogFileManagerConfig cfg) {
            byte[] buffer = new byte[4096];
            var newFilename = file.FullName + ".gz";
            using (var source = file.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var destination = new FileStream(newFilename, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (var dest = new MyGZipOutputStream(destination, false, 9, file.LastWriteTimeUtc, true, GZipOS.AutoDetect, file.Name, null, null, null)) {
                StreamUtils.Copy(source, dest, buffer);
            }
            var di = new FileInfo(newFilename);
            di.LastWriteTimeUtc = file.LastWriteTimeUtc;
            file.Delete();
        }

        static void CompressToZip(FileInfo file, LogFileManagerConfig cfg) {
            // Unlike the gzip and bzip2 paths, this replaces the extension: "a-1.log" becomes
            // "a-1.zip".
            var newFilename = Path.ChangeExtension(file.FullName, ".zip");
            using (ZipFile zf = ZipFile.Create(newFilename)) {
                zf.BeginUpdate();
                zf.Add(file.FullName, file.Name);
                zf.CommitUpdate();
            }
            var di = new FileInfo(newFilename);
            di.LastWriteTimeUtc = file.LastWriteTimeUtc;
            file.Delete();
        }

        static void CompressFile(FileInfo file, LogFileManagerConfig cfg) {
            switch (cfg.CompressMode) {
                case CompressMode.Zip:
                    CompressToZip(file, cfg);
                    break;
                case CompressMode.GZip:
                    CompressToGZip(file, cfg);
                    break;
                case CompressMode.BZip2:
                    CompressToBZip2(file, cfg);
                    break;
                case CompressMode.Auto:
                    break;
                default:
                    break;
            }
        }

        static void _cleanupLogs(LogFileManagerConfig cfg, string dirname, string basename) {
            var di = new DirectoryInfo(dirname);
            if (!di.Exists) return;
            // Only top-level files named basename, a hyphen, then anything are ranked. Read-only
            // files are removed before sorting, so they take no rank and are never compressed or
            // deleted.
            var fis = di.GetFiles(basename + "-*", SearchOption.TopDirectoryOnly);
            fis = Array.FindAll(fis, IsFileWritable);
            Array.Sort(fis, SortFileInfoByModifyTimeDesc);

            // Example: compress after 7, delete after 365, 400 files. Ranks 7 to 364 are
            // compressed if they are not compressed already, and ranks 365 to 399 are deleted.
            int i = cfg.CompressLogAfter;
            for (; i < fis.Length && i < cfg.DeleteLogsAfter; ++i) {
                var file = fis[i];
                if (!IsCompressedFile(file))
                    CompressFile(file, cfg);
            }

            for (i = cfg.DeleteLogsAfter; i < fis.Length; ++i) {
                fis[i].Delete();
            }
        }

        static bool IsFileWritable(FileInfo fi) {
            return !fi.IsReadOnly;
        }

        /// <summary>
        /// Has the shape of a callback that takes one object; the argument is ignored.
        /// </summary>
        void removeOldLogs(object dummy) {
            removeOldLogs();
        }

        void removeOldLogs() {
            // Makes up to three attempts with 100 ms pauses and swallows every exception. After
            // three failures nothing is reported and the work waits for the next call.
            for (int backOffCount = 0; backOffCount < 3; backOffCount++) {
                try {
                    _removeOldLogs();
                    break;
                }
                catch {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        DateTime _nextCleanupCheck = DateTime.MinValue;
        Object _cleanupSyncRoot = new Object();

        /// <summary>
        /// Lock-free fast path. The second check inside the lock stops a thread that waited on the
        /// lock from repeating a cleanup that just finished.
        /// </summary>
        void _removeOldLogs() {
            if (_nextCleanupCheck > DateTime.UtcNow)
                return;
            lock (_cleanupSyncRoot) {
                if (_nextCleanupCheck > DateTime.UtcNow)
                    return;
                var cfg = _config;
                if (cfg == null)
                    return;
                foreach (var baseName in cfg.BaseNames) {
                    _cleanupLogs(cfg, cfg.LogDir, baseName);
                }
                // Moved forward only after every base name is processed, so an exception leaves
                // the time unchanged and the next attempt runs the whole cleanup again.
                _nextCleanupCheck = DateTime.UtcNow.AddHours(12.0);
            }
        }

        public void CleanOldLogFiles()
        {
            removeOldLogs();
        }
    }
}
