/*
 * Holds the service's settings on top of the shared log settings. Intervals and timeouts are set
 * in minutes and also exposed in milliseconds. Retention counts are set as whole hours or days and
 * exposed as TimeSpans clamped at zero. Directory paths are built from a data directory whose
 * environment variables are expanded on every read.
 */
using System;
using System.IO;
using PellaRen.Common.Logging.File;

namespace PellaRen.RemoteUpdateCore.Configuration
{
    public class RusConfiguration : LogSettings
    {
        public string StorageProxyUrl { get; set; }

        /// <summary>
        /// Minutes between command checks; the default 15 becomes 900,000 ms through
        /// CommandCheckIntervalInMilliseconds.
        /// </summary>
        public uint CheckForCommandsInterval { get; set; } = 15;
        
        public uint BlobMaintenanceInterval { get; set; } = 60;
        
        public uint PalMaintenanceInterval { get; set; } = 60;
        
        /// <summary>
        /// 1440 minutes is one day between log maintenance runs.
        /// </summary>
        public uint LogMaintenanceInterval { get; set; } = 1440;

        /// <summary>
        /// Minutes; the default 30 becomes 1,800,000 ms through
        /// ExternalProcessCompletionTimeoutInMilliseconds, which the update jobs pass when they run
        /// an installer.
        /// </summary>
        public uint ExternalProcessCompletionTimeout { get; set; } = 30;

        /// <summary>
        /// Each millisecond property multiplies minutes by 60 and by 1000 in uint arithmetic and is
        /// recomputed on every read, so a changed minute setting takes effect at once.
        /// </summary>
        public uint CommandCheckIntervalInMilliseconds => CheckForCommandsInterval * 60 * 1000;
            
        public uint BlobMaintenanceCheckIntervalInMilliseconds => BlobMaintenanceInterval * 60 * 1000;
        
        public uint PalMaintenanceCheckIntervalInMilliseconds => PalMaintenanceInterval * 60 * 1000;

        public uint LogMaintenanceCheckIntervalInMilliseconds => LogMaintenanceInterval * 60 * 1000;

        public uint ExternalProcessCompletionTimeoutInMilliseconds => ExternalProcessCompletionTimeout * 60 * 1000;
        
        /// <summary>
        /// Counted in hours, unlike the day-based PAL backup and log limits; it is read through
        /// BlobDeletionIntervalInHours.
        /// </summary>
        public int BlobDeleteInterval { get; set; } = 24;
        
        public int PalBackupDeleteInterval { get; set; } = 14;
        
        public string BlobDirectory { get; set; } = "blob";

        /// <summary>
        /// Negative settings are clamped to zero, so -5 yields TimeSpan.Zero rather than a negative
        /// age; the default 24 gives a one-day span.
        /// </summary>
        public TimeSpan BlobDeletionIntervalInHours => new TimeSpan(Math.Max(BlobDeleteInterval, 0), 0, 0);
        
        public TimeSpan PalBackupDeletionIntervalInDays => new TimeSpan(Math.Max(PalBackupDeleteInterval, 0), 0, 0, 0);

        public override string DataDirectoryPath { get; set; } = "%PROGRAMDATA%\\PellaRen\\RemoteUpdateService";

        public override string LogFilePrefix { get; set; } = "Rus";

        /// <summary>
        /// With the defaults this is the expanded data directory plus "blob"; a rooted
        /// BlobDirectory would replace the base, because Path.Combine keeps the last rooted
        /// segment.
        /// </summary>
        public string BlobDirectoryPath => Path.Combine(BaseDataDirectory, BlobDirectory);

        /// <summary>
        /// Expanded on every access, so %PROGRAMDATA% resolves to the variable's current value; the
        /// blob and dump paths both sit under it.
        /// </summary>
        public override string BaseDataDirectory => Environment.ExpandEnvironmentVariables(DataDirectoryPath);

        public int LogArchivalInterval { get; set; } = 7;
        public int LogDeleteInterval { get; set; } = 30;
        public bool GenerateDumpFileOnCrash { get; set; } = true;
        public string DumpDirectory { get; set; } = "dmp";

        /// <summary>
        /// Uses the same clamping as the blob span: the default 7 gives seven days, and a negative
        /// value gives zero.
        /// </summary>
        public TimeSpan LogArchivalLimit => new TimeSpan(Math.Max(LogArchivalInterval, 0), 0, 0, 0);
        public TimeSpan LogDeleteLimit => new TimeSpan(Math.Max(LogDeleteInterval, 0), 0, 0, 0);

        public string DumpDirectoryPath => Path.Combine(BaseDataDirectory, DumpDirectory);
        /// <summary>
        /// Expected issuer names for payload signature checks, with the root certificate carried
        /// inline as a string setting so it can be overridden like the others.
        /// </summary>
        public string SignatureIntermediateCertificateIssuer { get; set; } = "CN=PellaRen RUS Payload CA, O=PellaRen, C=US";
        public string SignatureRootCertificateIssuer { get; set; } = "CN=PellaRen External Root CA, O=PellaRen, C=US";
        public string SignatureRootCertificate { get; set; } = "MIIB0TCCAXagAwIBAgIQKcMTJTBSYCBnlZTYJ0JXGjAKBggqhkjOPQQDAjBIMQswCQYDVQQGEwJVUzETMBEGA1UEChMKRnJlZWRvbVBheTEkMCIGA1UEAxMbRnJlZWRvbVBheSBFeHRlcm5hbCBSb290IENBMB4XDTE5MTEyMTAwMDAwMFoXDTM2MTIzMTIzNTk1OVowSDELMAkGA1UEBhMCVVMxEzARBgNVBAoTCkZyZWVkb21QYXkxJDAiBgNVBAMTG0ZyZWVkb21QYXkgRXh0ZXJuYWwgUm9vdCBDQTBZMBMGByqGSM49AgEGCCqGSM49AwEHA0IABLhbibtTIinhMdlLmPc/aUW/ChLmFGy0zsflouKo/bM6Iwk80PPXIz8+tZEWYU8mVxxFBlgAlUBWNadb0/nDFUajQjBAMB0GA1UdDgQWBBRwh8j7/tW4HbbZT+KADEzARRkh7TAOBgNVHQ8BAf8EBAMCAYYwDwYDVR0TAQH/BAUwAwEB/zAKBggqhkjOPQQDAgNJADBGAiEAi2P4Q4ba3ZN3ajsN7eD9B2hWvoe7KsoI9mt/4ftpHWACIQDwxtpduhqOzBUIzvG+zXW3ZWlIlcEzE/atm8HX1mTaQA==";
    }
}
