using System;
using System.Linq;
using System.IO;

namespace PellaRen.RemoteUpdateCore.MiddlewareMetadata
{
    public static class AlohaMetadataInfo
    {
        private const string AlohaDirEnv = @"%LOCALDIR%";

        private const string DefaultAlohaDir = @"C:\Bootdrv\Aloha";
        private const string DefaultAlohaDirAlternate = @"D:\pos\Aloha";

        private const string InstallersSubfolder = "Installers";
        private const string LogSubfolder = "TMP";

        private static string[] GetAlohaRootDirs()
        {
            // ExpandEnvironmentVariables returns the input unchanged when the variable is
            // undefined, so equality means LOCALDIR is not set.
            string invariantDir = Environment.ExpandEnvironmentVariables(AlohaDirEnv);
            if (invariantDir != AlohaDirEnv)
            {
                return new[] { invariantDir };
            }
            else
            {
                // With no LOCALDIR, both known install roots are returned in preference order;
                // callers must cope with either one being absent.
                return new[] { DefaultAlohaDir, DefaultAlohaDirAlternate };
            }
        }

        ///<summary>Get the folders that might contain RAL related Aloha files. Order indicates preference (closer to index 0 is preferred).</summary>
        public static string[] GetAlohaInstallersFolders()
        {
            return GetAlohaRootDirs().Select(d => Path.Combine(d, InstallersSubfolder)).ToArray();
        }

        ///<summary>Get the folders that might contain RAL logs for Aloha. Order indicates preference (closer to index 0 is preferred).</summary>
        public static string[] GetAlohaLogFolders()
        {
            return GetAlohaRootDirs().Select(d => Path.Combine(d, LogSubfolder)).ToArray();
        }

        /// <summary>
        /// Regex patterns matched against file names, anchored at the start; "\d{8}" matches an
        /// eight-digit date-like stamp.
        /// </summary>
        public static string[] GetDeboutLogfilePatterns()
        {
            return new[] { 
                @"^debout\.\d{8}\.\d+.*",
                @"^debout\.RAL\.AdminHelper\.\d{8}\..*",
                @"^debout\.RAL\.AlhAdmin\.\d{8}\..*\d+.*" };
        }
    }
}
