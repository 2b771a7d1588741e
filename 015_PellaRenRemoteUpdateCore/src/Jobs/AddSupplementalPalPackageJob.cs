/*
 * Adds a downloaded supplemental palpkg to the PAL directory of each targeted middleware. Run
 * downloads the command's blob, takes the first palpkg in it and splits its name into a prefix and
 * a hardware id. For each target it then takes the PAL update barrier, builds a working copy
 * beside the PAL directory, edits the profile .dat inside that copy, and swaps the copy in with
 * two directory moves. The static helpers parse package names and walk or rewrite profile files
 * line by line, where a line counts as a command only when it is non-blank and does not start with
 * '#'. A failure on one target is logged, the live directory is moved back where it can be, and
 * the loop goes on to the next target.
 */
using PellaRen.Common;
using PellaRen.RemoteUpdateCore.Commands;
using PellaRen.RemoteUpdateCore.Configuration;
using PellaRen.RemoteUpdateCore.MiddlewareMetadata;
using PellaRen.RemoteUpdateCore.Models;
using PellaRen.RemoteUpdateCore.Utilities;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PellaRen.Common.Services;
using Path = System.IO.Path;

namespace PellaRen.RemoteUpdateCore.Jobs
{
    public class AddSupplementalPalPackageJob : ACommandJob
    {
        private readonly ILogger _logger;

        private readonly RusConfiguration _rusConfiguration;
        private readonly IServiceInfo _serviceInfo;
        private readonly MartinConfiguration _martinConfiguration;

        private readonly IPalPersistedData _palPersistedData;

        /// <summary>
        /// Passed to both the barrier setup and the teardown, so both use the same wait value.
        /// </summary>
        private const int PalPackageUpdateLockWaitTimeout = 10000;

        /// <summary>
        /// Used only for the two directory copies in Run; the moves, deletes and file writes there
        /// call System.IO directly.
        /// </summary>
        private IFileSystem _fileSystem;

        private void ParseTargets(CommandParameter commandParameter)
        {
            // Called from the constructor with command?.Parameters, so a null command hands null
            // to the parser; Run throws when the result is empty.
            Targets = CommandParser.GetMiddlewareTargets(commandParameter, new Middleware[0]);
        }

        public Middleware[] Targets { get; private set; }

        public AddSupplementalPalPackageJob(RusConfiguration rusConfiguration, IServiceInfo serviceInfo, ILogger logger,
            MartinConfiguration martinConfguration,
            IPalPersistedData palPersistedData, IFileSystem fileSystem,
            Command command)
            : base(command)
        {
            _rusConfiguration = rusConfiguration.ThrowIfNull(nameof(rusConfiguration));
            _serviceInfo = serviceInfo;
            _martinConfiguration = martinConfguration;
            _palPersistedData = palPersistedData;
            _logger = logger.ThrowIfNull(nameof(logger));
            // A null file system falls back to the shared FileSystem.Singleton instead of
            // throwing, unlike the configuration and the logger.
            _fileSystem = fileSystem ?? FileSystem.Singleton;

            ParseTargets(command?.Parameters);
        }

        public override IJob[] Run(CancellationToken tokenSource)
        {
            JobHelpers.CheckCancelAndThrow(tokenSource);


            // Checked before any download, so a command with no targets fails without touching the
            // blob directory.
            if (Targets.Length == 0)
            {
                throw new InvalidOperationException("No middleware specified in command");
            }

            _logger.LogInformation("Starting download for command " + Command.Id);
            // The returned path is checked for existence next because every later step reads the
            // palpkg from it.
            string blobDirectoryFullPath = JobHelpers.DownloadBlob(Command, _rusConfiguration.BlobDirectoryPath, _logger, true, false);

            var blobReferenceDir = new DirectoryInfo(blobDirectoryFullPath);

            if (!blobReferenceDir.Exists)
            {
                throw new DirectoryNotFoundException("Blob directory was not created: " + blobDirectoryFullPath);
            }

            var palPackageList = GetPalPackages(blobReferenceDir.FullName);

            // GetPalPackages already throws when the directory holds no palpkg, so this guard
            // repeats that rule.
            if (palPackageList.Count <= 0)
            {
                throw new InvalidOperationException("There was no palpkg included in the payload");
            }

            // Only the first palpkg in enumeration order is used; EnumerateFiles does not sort, so
            // with several packages the choice follows the file system.
            var supplementalPackageName = palPackageList.First();

            // grab the first palpkg
            var supplementalPackageWithoutPaletteExtension = Path.GetFileNameWithoutExtension(supplementalPackageName);

            // Example: for z90a-0E-E7.dat.palpkg the prefix is z90a and the hardware id is 0E-E7;
            // a name without a dot or without a dash before the first dot throws here, before any
            // target is touched.
            GetPrefixAndHardwareIdFromPalpkg(supplementalPackageName, out var prefix, out var hardwareId);

            foreach (var target in Targets)
            {
                JobHelpers.CheckCancelAndThrow(tokenSource);

                // When the barrier cannot be set up the target is skipped without a log entry;
                // once it is set, the finally block below always tears it down, including on each
                // continue.
                if (PalLocking.SetupPalPackageUpdateBarrier(_palPersistedData, PalPackageUpdateLockWaitTimeout))
                {
                    bool middlewareUpdated = false;
                        
                    // Stays null until the parent check passes, which tells the finally block
                    // whether there may be a backup indicator to remove.
                    string originalMiddlewareDirectory = null;
                    try
                    {
                        var mw = MiddlewareDataCollector.GetMetadataHandler(target, _serviceInfo, _martinConfiguration);

                        // The PAL directory is the folder holding the profile location; Directory
                        // is null only for a root path.
                        DirectoryInfo middlewareDirectory = new FileInfo(mw.PalProfileLocation).Directory;
                        if (middlewareDirectory == null)
                        {
                            _logger.LogError($"PAL {target} directory does not exist");
                            // continue still runs the finally block, so the barrier is released.
                            continue;
                        }

                        // The parent must exist because the working copy and the backup are both
                        // created as siblings of the PAL directory.
                        if (middlewareDirectory.Parent?.Exists == true)
                        {
                            // Example: with ticks T, the PAL directory gets a sibling
                            // supplemental_T as the working copy and is later renamed to PAL_T; T
                            // is also written into the indicator files.
                            string timestamp = DateTime.UtcNow.Ticks.ToString();

                            originalMiddlewareDirectory = middlewareDirectory.FullName;
                            string workingDirectory = Path.Combine(Path.GetDirectoryName(middlewareDirectory.FullName), "supplemental_" + timestamp);
                            string movedMiddlewareBackupDir = originalMiddlewareDirectory + "_" + timestamp;

                            if (Directory.Exists(workingDirectory))
                            {
                                // Thrown outside the inner try, so no revert is attempted; the
                                // finally block still runs, and the exception ends Run, so later
                                // targets are not processed.
                                throw new InvalidOperationException("Working directory already exists: " + workingDirectory);
                            }


                            try
                            {
                                // Builds the working copy from the existing PAL directory and then
                                // the blob contents, so the new palpkg sits among the existing
                                // files while the live directory stays untouched.
                                _fileSystem.CopyDirectory(new DirectoryInfo(originalMiddlewareDirectory), workingDirectory, false);
 
                                _fileSystem.CopyDirectory(blobReferenceDir, workingDirectory, true);

                                // create a backup indicator in the working
                                File.WriteAllText(Path.Combine(workingDirectory, "rus.palBackup"), timestamp);

                                // A set, so a package named by several matching lines is deleted
                                // only once.
                                var packagesToDelete = new HashSet<string>();
                                bool hadProfileDat = false;

                                // Yields at most one file: the profile .dat named from the
                                // middleware's profile template and this package's driver and
                                // hardware id, and only if the working copy already has it.
                                foreach (var profileFile in GetProfileDatFiles(mw, supplementalPackageName, workingDirectory, out hadProfileDat))
                                {
                                    // Collects the trimmed lines that have this package's prefix
                                    // and hardware id, which are the entries this package
                                    // replaces.
                                    var linesToDelete = ReadProfileFile(profileFile, prefix, hardwareId, _logger);

                                    // add all of the lines we want to delete to the list of packages to delete from the palDirectory
                                    foreach (var line in linesToDelete)
                                    {
                                        if (Path.GetExtension(line).Equals(".palpkg", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            packagesToDelete.Add(line);
                                        }
                                        else
                                        {
                                            // Profile lines list packages without the extension,
                                            // so for the line z90a-0E-E7.old the file
                                            // z90a-0E-E7.old.palpkg is marked for deletion.
                                            packagesToDelete.Add(line + ".palpkg");
                                        }
                                    }

                                    // clear out any lines that we wish to replace
                                    if (linesToDelete.Count > 0)
                                    {
                                        // Rewrites the .dat without the matching lines; this runs
                                        // before the append, so the new entry is not removed along
                                        // with them.
                                        RemoveOldPackagesFromDat(profileFile, prefix, hardwareId);
                                    }

                                    // add the name of your new file
                                    AppendSupplementalPackage(profileFile, supplementalPackageWithoutPaletteExtension);
                                }

                                // create a new profile
                                if (hadProfileDat == false)
                                {
                                    // With no existing profile .dat, a new one holding only this
                                    // package is written into the working copy, and nothing needs
                                    // to be removed.
                                    CreateProfileWithSupplementalPackage(mw, workingDirectory, supplementalPackageWithoutPaletteExtension);
                                }

                                // Deletes the replaced palpkg files from the working copy only; a
                                // failed delete is logged and does not stop the swap.
                                RemoveFilesFromDisk(workingDirectory, packagesToDelete);


                                // now we're ready to swap out directores
                                Directory.Move(originalMiddlewareDirectory, movedMiddlewareBackupDir);
                                // The live directory is moved aside first so its path is free for
                                // the working copy; middlewareUpdated is set only after both
                                // moves, and the catch block checks it before reverting.
                                Directory.Move(workingDirectory, originalMiddlewareDirectory);
                                middlewareUpdated = true;

                                // Runs after the swap, so a failure here or in the delete leaves
                                // the new directory in place and the catch block skips the revert.
                                File.WriteAllText(Path.Combine(movedMiddlewareBackupDir, "rus.palBackup"), timestamp);
                                Directory.Delete(movedMiddlewareBackupDir, true);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError($"Failure processing supplemental package for {target}: {ex}");

                                //Revert folder changes 
                                try
                                {
                                    // Reverts only when the live directory had already been moved
                                    // to the backup path and the swap had not completed; otherwise
                                    // the live directory never moved.
                                    if (!middlewareUpdated && Directory.Exists(movedMiddlewareBackupDir))
                                    {
                                        if (Directory.Exists(originalMiddlewareDirectory))
                                        {
                                            //Delete can have an exception, we don't want it to effect the move command or finally block.
                                            try
                                            {
                                                // A non-recursive delete removes only an empty
                                                // directory left at the live path; a failure is
                                                // logged and the move back is still attempted.
                                                Directory.Delete(originalMiddlewareDirectory);
                                            }
                                            catch (Exception)
                                            {
                                                _logger.LogWarning($"Failed to delete middleware directory for {target}: {originalMiddlewareDirectory}");
                                            }
                                        }
                                        Directory.Move(movedMiddlewareBackupDir, originalMiddlewareDirectory);
                                    }
                                }
                                catch (Exception ex2)
                                {
                                    _logger.LogError($"Failure reverting PAL directory for {target} at {middlewareDirectory.FullName}: {ex2}");
                                }
                                finally
                                {
                                    _logger.LogError($"Failed to add supplemental package for {target}.");
                                }

                                // Goes on to the next target after the finally block has removed
                                // the indicator and released the barrier.
                                continue;
                            }
                        }
                        else
                        {
                            _logger.LogError("PAL directory does not exist");
                        }
                    }
                    finally
                    {
                        // After a successful swap, the indicator copied from the working directory
                        // now sits at the live path and is removed here; on other paths there may
                        // be none, which File.Exists guards against.
                        if (originalMiddlewareDirectory != null)
                        {
                            try
                            {
                                string file = Path.Combine(originalMiddlewareDirectory, "rus.palBackup");
                                if (File.Exists(file))
                                {
                                    File.Delete(file);
                                }
                            }
                            catch (Exception)
                            {
                                _logger.LogError($"Failed to delete backup indicator for {target}.");
                            }
                        }

                        //NOTE: inside this if statment is the barrier to entering our try/catch/finally, So make sure to tear down the lock.

                        PalLocking.TearDownPalPackageUpdateBarrier(_palPersistedData,
                        PalPackageUpdateLockWaitTimeout,
                        _logger,
                        Command);
                    }
                }
            }
            // Returns no follow-up jobs.
            return null;
        }

        /// <summary>
        /// Example: hardware id 0E-E7 gives driver 0E; an id with no dash is returned whole.
        /// </summary>
        internal static string GetDriverFromHardwareId(string hardwareId)
        {
            ThrowIfNullOrEmpty(hardwareId);

            return hardwareId.Split('-')[0];
        }

        /// <summary>
        /// Given a MW and the name of the supplemental palpkg we'll look up the path of the proper profile.dat
        /// by filling in the driver and device type of the middleware's PAL profile location.
        /// </summary>
        /// <param name="mw"></param>
        /// <param name="supplementalPackageName"></param>
        /// <returns></returns>
        internal static string GenerateMiddlewarePalProfileFileNameAndPath(IMiddlewareMetadata mw, string supplementalPackageName)
        {
            // since we already validated the palpkg to be in correct format
            ThrowIfNullOrEmpty(supplementalPackageName);

            // Only the hardware id is used: z90a-0E-E7.dat.palpkg gives driver 0E and devtype
            // 0E-E7, which StringReplacer.Format fills into the profile location through a
            // hashtable whose keys compare without regard to case.
            GetPrefixAndHardwareIdFromPalpkg(supplementalPackageName, out string _, out string hardwareId);

            var driver = GetDriverFromHardwareId(hardwareId);

            var replacements = new Hashtable(StringComparer.OrdinalIgnoreCase);

            replacements["driver"] = driver;
            replacements["devtype"] = hardwareId;
            var palProfileLocation = Atlas.PalEngine.StringReplacer.Format(mw.PalProfileLocation, replacements);

            return palProfileLocation;
        }

        /// <summary>
        /// Writes a new profile, named after the file name of the generated profile path, into the
        /// working directory with a comment header and the package name; callers pass the name
        /// without .palpkg.
        /// </summary>
        internal static void CreateProfileWithSupplementalPackage(IMiddlewareMetadata mw, string workingDirDir, string supplementalPackageName)
        {
            // since we already validated the palpkg to be in correct format
            string profilePath = GenerateMiddlewarePalProfileFileNameAndPath(mw, supplementalPackageName);
            ThrowIfNullOrEmpty(profilePath);
            

            using (StreamWriter sw = File.CreateText(Path.Combine(workingDirDir, Path.GetFileName(profilePath))))
            {
                sw.WriteLine(@"# Auto-generated by RUS AddSupplementalPalPackageJob");
                sw.WriteLine(supplementalPackageName);
            }
        }

        /// <summary>
        /// Adds one line at the end of the profile; File.AppendText creates the file if it is
        /// missing, and both arguments must be non-blank.
        /// </summary>
        internal static void AppendSupplementalPackage(string fullProfilePathAndFile, string targetPackageWithoutExtension)
        {
            ThrowIfNullOrEmpty(fullProfilePathAndFile);
            ThrowIfNullOrEmpty(targetPackageWithoutExtension);

            using (StreamWriter sw = File.AppendText(fullProfilePathAndFile))
            {
                sw.WriteLine(targetPackageWithoutExtension);
            }
        }

        /// <summary>
        /// Returns a filled list rather than an iterator, so hadProfileDat is set before the caller
        /// enumerates; only the file name of the generated path is looked up, inside directory.
        /// </summary>
        internal static IEnumerable<string> GetProfileDatFiles(IMiddlewareMetadata mw, string package, string directory, out bool hadProfileDat)
        {
            // since we already validated the palpkg to be in correct format
            ThrowIfNullOrEmpty(package);
            ThrowIfNullOrEmpty(directory);
            
            string profilePath = GenerateMiddlewarePalProfileFileNameAndPath(mw, package);

            var retList = new List<string>();
            hadProfileDat = false;

            // check first for a pal profile dat
            if (File.Exists(Path.Combine(directory, Path.GetFileName(profilePath))))
            {
                hadProfileDat = true;

                retList.Add(Path.Combine(directory, Path.GetFileName(profilePath)));
            }

            return retList;
        }

        /// <summary>
        /// Each name is combined with directory; File.Delete does not treat a missing file as an
        /// error, and other failures are logged so the remaining files are still tried.
        /// </summary>
        internal void RemoveFilesFromDisk(string directory, IReadOnlyCollection<string> filesToRemove)
        {
            foreach (var file in filesToRemove)
            {
                string toRemove = Path.Combine(directory, file);
                try
                {
                    File.Delete(toRemove);
                }
                catch (Exception e)
                {
                    _logger.LogError($"Failed to delete file {toRemove}: {e}");
                }
            }
        }

        /// <summary>
        /// For the purpose of this code we are looking for a path like z90a-0E-E7.dat.palpkg (prefix-hwid-[whatever].palpkg)
        /// </summary>
        /// <param name="fileOrDirName"></param>
        /// <param name="prefix"></param>
        /// <param name="hardwareId"></param>
        /// <returns></returns>
        internal static bool IsPathFilterMatch(string fileOrDirName, string prefix, string hardwareId)
        {
            ThrowIfNullOrEmpty(prefix);
            ThrowIfNullOrEmpty(hardwareId);

            // Passes true, so names whose last dot segment is palpkg never match: z90a-0E-E7.dat
            // matches prefix z90a and id 0E-E7, while z90a-0E-E7.dat.palpkg does not.
            if (!DecomposePackageName(fileOrDirName, out string filePrefix, out string fileHwid, true))
            {
                return false;
            }

            // Ordinal and case-sensitive, so Z90A does not match z90a.
            if (filePrefix != prefix || fileHwid != hardwareId)
            {
                return false;
            }

            // matches
            return true;
        }

        /// <summary>
        /// Reads one line at a time and hands the callback the raw line, its trimmed form and
        /// whether it is a command; exceptions from reading or from the callback propagate.
        /// </summary>
        internal static void WalkProfile(string profileFile, Action<string, string, bool> analysisAction)
        {
            using (StreamReader rdr = File.OpenText(profileFile))
            {
                string line = rdr.ReadLine();

                while (line != null)
                {      
                    string trimmed = line.Trim();

                    analysisAction(line, trimmed, trimmed.Length > 0 && trimmed[0] != '#');

                    line = rdr.ReadLine();
                }
            }
        }

        /// <summary>
        /// Matching uses the untrimmed line, so leading spaces become part of the parsed prefix and
        /// the line does not match; any error is logged and the lines gathered so far are returned.
        /// </summary>
        internal static IReadOnlyCollection<string> ReadProfileFile(string profileFile, string prefix, string hardwareId, ILogger logger)
        {
            ThrowIfNullOrEmpty(profileFile);
            ThrowIfNullOrEmpty(prefix);
            ThrowIfNullOrEmpty(hardwareId);

            List<string> retval = new List<string>();

            try
            {
                WalkProfile(profileFile,

                (originalLine, trimmed, isCommand) =>
                {
                    if (isCommand)
                    {
                        // find all of the paths that match our find string, trimmed since we don't want whitespace or line feed/carriage returns added
                        if (IsPathFilterMatch(originalLine, prefix, hardwareId))
                        {
                            retval.Add(trimmed);
                        }
                    }
                });
            }
            catch (Exception e)
            {
                logger.LogError($"Encountered an error parsing the profile file {profileFile}: {e}");
            }
            return retval;
        }

        /// <summary>
        /// Keeps comments, blank lines and non-matching commands in their order and text, using the
        /// same matching as ReadProfileFile so both agree on which lines go; unlike
        /// ReadProfileFile, errors here propagate.
        /// </summary>
        internal static void RemoveOldPackagesFromDat(string profileFile, string prefix, string hardwareId)
        {
            ThrowIfNullOrEmpty(profileFile);
            ThrowIfNullOrEmpty(prefix);
            ThrowIfNullOrEmpty(hardwareId);

            var remainingLines = new List<string>();
            WalkProfile(profileFile,

            (originalLine, trimmed, isCommand) =>
            {
                bool keepThisPath = true;

                if (isCommand)
                {
                    if (IsPathFilterMatch(originalLine, prefix, hardwareId))
                    {
                        keepThisPath = false;
                    }
                }

                if (keepThisPath)
                {
                    remainingLines.Add(originalLine);
                }
            });

            // Safe to overwrite because WalkProfile has read the whole file and closed its reader
            // before returning.
            File.WriteAllLines(profileFile, remainingLines);
        }

        /// <summary>
        /// For "z90a-0E-E7.dat.palpkg", the prefix is "z90a" and the hardware id is "0E-E7", the
        /// text after the first '-' in the part before the first dot.
        /// </summary>
        internal static bool DecomposePackageName(string palName, out string prefix, out string hardwareId, bool excludeFilesWithExtensions = false)
        {
            // Set to empty first, so every false return leaves both outputs empty.
            prefix = "";
            hardwareId = "";

            ThrowIfNullOrEmpty(palName);

            // successfully acquire all tokenized package inforamtion
            var firstSplit = palName.Split('.');

            // we expect this to be <prefix>-<hardwareid>-<other stuff>.palpkg
            //we want at one dot at minimum
            if (firstSplit.Length < 2)
            {
                // Example: z90a-0E-E7 has no dot and returns false.
                return false;
            }

            // split the hardwareId and prefix from the path
            var fromHardwareId = firstSplit[0].Split('-');

            // make sure we were able to find a <prefix>-<hardwareid>[-<whatever>]
            if (fromHardwareId.Length < 2)
            {
                // Example: z90a.dat has no dash before the first dot and returns false.
                return false;
            }

            if (excludeFilesWithExtensions)
            {
                // Compared ignoring case, so a name ending in .PALPKG is excluded too.
                if (firstSplit[firstSplit.Length - 1].Equals("palpkg", StringComparison.InvariantCultureIgnoreCase))
                {
                    return false;
                }
            }

            prefix = fromHardwareId[0];
            // Everything after the first dash of the first dot segment: for z90a-0E-E7 that is
            // 0E-E7.
            hardwareId = firstSplit[0].Substring(prefix.Length + 1);
            return true;
        }

        /// <summary>
        /// Given a cache directory path we'll enumerate all of the pal packages that we find.
        /// In almost all cases we should only have a single package file in the cache.
        /// </summary>
        /// <param name="directory"></param>
        /// <returns></returns>
        internal static IReadOnlyCollection<string> GetPalPackages(string directory)
        {
            ThrowIfNullOrEmpty(directory);

            // Only the top level of directory is searched, in whatever order the file system
            // returns.
            var retList = Directory.EnumerateFiles(directory, @"*.palpkg").ToList();

            if (retList.Count <= 0)
            {
                throw new InvalidOperationException("No pal package in directory.");
            }

            // trim all of the packages down to the file name.
            for (int i = 0; i < retList.Count; ++i)
            {
                // Kept as bare names because Run combines them with other directories and parses
                // them as package names.
                retList[i] = Path.GetFileName(retList[i]);
            }

            return retList;
        }

        internal static void GetPrefixAndHardwareIdFromPalpkg(string palpkgFileName, out string prefix, out string hardwareId)
        {
            // Passes no exclusion flag, so unlike IsPathFilterMatch a name ending in .palpkg is
            // accepted here.
            if (!DecomposePackageName(palpkgFileName, out prefix, out hardwareId))
            {
                throw new InvalidOperationException("Incorrect format for supplemental package");
            }
        }

        /// <summary>
        /// Whitespace-only strings throw too, as ArgumentException; the reported parameter name is
        /// always value.
        /// </summary>
        private static void ThrowIfNullOrEmpty(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw value == null ? new ArgumentNullException(nameof(value)) : new ArgumentException($"{nameof(value)} cannot be empty");

            }
        }
    }
}
