/*
 * Parses a package text file into a PalPackageDat in two passes over one LineReader: first a
 * header of KEY=value lines that fills the metadata fields, then one command per cooked line.
 * ParseDat drives it by wrapping the TextReader, calling ReadManifestHeader, and then turning each
 * remaining line into a command with PalPackageCommandParser. A command is kept only if it is of
 * the requested command type. The header reader hands its terminating line back with UnreadLine,
 * so that line is left for the command loop. Header and command errors are logged and reported as
 * false or null; ParseVersion is the throwing variant.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Atlas.PalEngine
{
    public static class PalPackageManifestParser
    {
        private const string ComponentName = "PalPackageManifestParser";

        // Version of manifest "engine" this code supports - the ENGINE key defined
        // in the manifest header points to the version required for that particular file
        public const int MaxEngineVersion = 0;

        #region Package header Metadata

        /// <summary>
        /// Bit set of header keys still owed: ReadManifestHeader starts with Name|Version (3) and
        /// clears a bit when that key parses, so any nonzero remainder after the header names the
        /// missing keys in the log.
        /// </summary>
        [Flags]
        enum RequiredHeaderFields
        {
            None    = 0,
            Name    = 1,
            Version = 2,
        }

        // Regex for package names - only underscores and alphanumeric characters allowed.  We don't want anything
        // weird happening when a package is written to disk.
        public static readonly Regex PackageNameRegex = new Regex($@"^[0-9A-Za-z_]+$");
        public static readonly Regex PackageVersionRegex = new Regex(@"^([0-9]+)\.([0-9]+)\.([0-9]+)\.([0-9]+)$");

        /// <summary>
        /// Keys are compared after upper-casing, so these constants must stay upper case.
        /// </summary>
        const string META_KEY_NAME         = "NAME";
        const string META_KEY_DESCRIPTION  = "DESCRIPTION";
        const string META_KEY_VERSION      = "VERSION";
        const string META_KEY_SCHEDULED    = "SCHEDULED";
        const string META_KEY_ENGINE       = "ENGINE";
        const string META_KEY_VARIANT      = "VARIANT";
        const string META_KEY_METAPREFIX   = "META.";
        const string META_KEY_TYPE         = "TYPE";
        const string META_KEY_TIMEOUT      = "TIMEOUT";

        /// <summary>
        /// These overloads are picked by the out parameter type: the byte form limits version parts
        /// to 0–255, and the int form reads ENGINE.
        /// </summary>
        static bool TryParse(string s, out byte b) {
            return byte.TryParse(s, out b);
        }

        static bool TryParse(string s, out int i)
        {
            return int.TryParse(s, out i);
        }

        /// <summary>
        /// Throws FormatException where TryParseVersion would return false.
        /// </summary>
        public static PalPackageVersion ParseVersion(string version_str) {
            if (!TryParseVersion(version_str, out PalPackageVersion ver))
                throw new FormatException();
            return ver;
        }

        public static bool TryParseVersion(string version_str, out PalPackageVersion ver)
        {
            ver = default(PalPackageVersion);
            Match match = PackageVersionRegex.Match(version_str);
            if (!match.Success)
                return false;
            
            int value = 0;
            for (int i = 0; i < 4; i++)
            {
                byte b;
                if (!TryParse(match.Groups[i + 1].Value, out b))
                    return false;
                value = ((value << 8) | b);
            }
            ver = new PalPackageVersion(value);
            return true;
        }


        /// <summary>
        /// Reads header lines until the first line that is not KEY=value, filling manifest from
        /// known keys. It returns false on an invalid NAME, VERSION, SCHEDULED or ENGINE value, on
        /// end of input inside the header, or when NAME or VERSION was never given.
        /// </summary>
        private static bool ReadManifestHeader(PalPackageDatBase manifest,
                                               LineReader      contents,
                                               PalComponentLogger debugWriter)
        {
            RequiredHeaderFields missing_fields = RequiredHeaderFields.Name | RequiredHeaderFields.Version;

            // First, validate an opening packet header
            string line;
            while ((line = contents.ReadLine()) != null)
            {
                // The previous behaviour here was to use ReadCooked(), so multi-line comments could
                // be used in the header for documentation.  moved to ReadLine() for performance
                line = line.Trim();
                // Blank lines and # comments are skipped here with ReadLine; command lines are
                // read later with ReadCooked.
                if (line.Length == 0 || line[0] == '#')
                    continue;

                // A line is a header entry only when '=' comes before the first space: "TYPE=a b"
                // is a key (eq 4, space 6), while "NAME = x" (space 4, eq 5) or a line with no '='
                // ends the header.
                int first_space = line.IndexOf(' ');
                if (first_space < 0) first_space = line.Length;

                int first_eq = line.IndexOf('=');
                if (first_eq < 0 || first_eq >= first_space)
                {
                    if (debugWriter.DebugMode)
                        debugWriter.LogMessage("*** DEBUG *** Line {0}: first_eq = {1}, first_word_end = {2}, terminating headers",
                            contents.LineNumber, first_eq, first_space);
                    // ENDHEADER is consumed as an explicit terminator; any other terminating line
                    // is pushed back so ParseDat reads it as a command.
                    if (line.ToUpperInvariant() != "ENDHEADER")
                        contents.UnreadLine(line);
                    break;
                }

                // Splitting at the first '=' keeps any later '=' inside the value.
                string key_s = line.Substring(0, first_eq).Trim();
                string value_s = line.Substring(first_eq + 1).Trim();

                // Case insensitive for metadata keys
                key_s = key_s.ToUpperInvariant();

                if (debugWriter.DebugMode)
                    debugWriter.LogMessage("*** DEBUG *** Line {0}: Metadata: Key='{1}' Value='{2}'",
                        contents.LineNumber, key_s, value_s);

                // Some manifest keys are processed independently by the engine - these
                // are the obviously important keys
                if (key_s.StartsWith(META_KEY_METAPREFIX))
                    continue;
                // Keys starting with META. were skipped above. A repeated key overwrites the
                // earlier value, and a required bit once cleared stays cleared.
                switch (key_s)
                {
                    case META_KEY_NAME:
                        // Needs at least one ASCII letter, digit or underscore and nothing else,
                        // so an empty name fails.
                        if (PackageNameRegex.IsMatch(value_s) == false) {
                            debugWriter.LogMessage("*** ERROR *** Line {0}: Package name '{1}' is not valid",
                                contents.LineNumber, value_s);
                            return false;
                        }
                        manifest.Name = value_s;
                        missing_fields &= ~RequiredHeaderFields.Name;
                        break;

                    case META_KEY_VERSION:
                        PalPackageVersion manifestversion;
                        if (TryParseVersion(value_s, out manifestversion)) {
                            manifest.Version = manifestversion;
                            missing_fields &= ~RequiredHeaderFields.Version;
                        } else {
                            debugWriter.LogMessage("*** ERROR *** Line {0}: Package version '{1}' is not valid",
                                contents.LineNumber, value_s);
                            return false;
                        }
                        break;

                    case META_KEY_VARIANT:
                        manifest.Variant = value_s;
                        break;

                    case META_KEY_TYPE:
                        manifest.Type = value_s;
                        break;

                    case META_KEY_TIMEOUT:
                        // parsed in seconds, stored in milliseconds
                        int timeout;
                        // A non-integer TIMEOUT is ignored and Timeout keeps its prior value;
                        // otherwise TIMEOUT=90 stores 90000, which the engine divides back to
                        // seconds.
                        if (!Int32.TryParse(value_s, out timeout)) {
                            continue;
                        }
                        manifest.Timeout = timeout * 1000;
                        break;

                    case META_KEY_SCHEDULED:
                        // Only the exact strings 1 and 0 are accepted after trimming; any other
                        // value, such as "true", fails the header.
                        if (value_s == "1") {
                            manifest.UseSchedule = true;
                        }
                        else if (value_s != "0")
                        {
                            debugWriter.LogMessage("**** ERROR *** Line {0}: Invalid value '{1}' for SCHEDULED, must be 1 or 0", 
                                contents.LineNumber, value_s);
                            return false;
                        }
                        else
                            manifest.UseSchedule = false;
                        break;

                    case META_KEY_DESCRIPTION:
                        manifest.Description = value_s;
                        break;

                    case META_KEY_ENGINE:
                        int engine_vers;
                        // With MaxEngineVersion at 0, only 0 or a negative number passes; a larger
                        // or non-numeric value rejects the file.
                        if (TryParse(value_s, out engine_vers) && engine_vers <= MaxEngineVersion) {
                            continue;
                        }
                        debugWriter.LogMessage("*** ERROR *** Line {0}: This file requires engine version '{1}'",
                            contents.LineNumber, value_s);
                        return false;

                    // Unknown keys are not an error and are reported only in debug mode.
                    default:
                        // Some of the metadata is "important" and provided by us, some of it is "interesting" and 
                        // collected for use by the package
                        if (debugWriter.DebugMode)
                            debugWriter.LogMessage("*** WARNING *** Line {0}: Header field '{1}' ('{2}') is unknown",
                                contents.LineNumber, key_s, value_s);
                        break;
                }
            }

            // line is null only when input ran out inside the header, because the terminating path
            // leaves the loop by break with a non-null line.
            if (line == null)
            {
                debugWriter.LogMessage("*** ERROR *** Line {0}: Hit premature EOF while reading headers", contents.LineNumber);
                return false;
            }

            if (missing_fields != RequiredHeaderFields.None)
            {
                debugWriter.LogMessage("*** ERROR *** Line {0}: One or more required header fields missing: {1}",
                    contents.LineNumber, missing_fields);

                return false;
            }

            return true;
        }


        #endregion // Package header Metadata

        /// <summary>
        /// ParseManifest and ParseVerify differ only in the command type they accept.
        /// </summary>
        public static PalPackageDat<ManifestCommandBase> ParseManifest(string packageLocation, 
                                                             TextReader contents,
                                                             IPalLogger debugLogger)
        {
            return ParseDat<ManifestCommandBase>(packageLocation, contents, debugLogger);
        }


        public static PalPackageDat<VerifyCommandBase> ParseVerify(string packageLocation, 
                                                          TextReader contents,
                                                          IPalLogger debugLogger)
        {
            return ParseDat<VerifyCommandBase>(packageLocation, contents, debugLogger);
        }


        /// <summary>
        /// Returns null on a bad header, an unparseable command line, or a command whose type is
        /// not C; a valid header followed by no commands gives an empty Commands array.
        /// </summary>
        public static PalPackageDat<C> ParseDat<C>(string packageLocation, 
                                                          TextReader contents,
                                                          IPalLogger debugLogger)
            where C : CommandBase
        {
            PalComponentLogger logger = new PalComponentLogger(debugLogger, ComponentName);

            PalPackageDat<C> dat = new PalPackageDat<C>() {
                PackageLocation = packageLocation
            };

            LineReader reader = new LineReader(contents);

            // Read manifest header from stream
            // Store results in dat, return FALSE if manifest invalid
            if (!ReadManifestHeader(dat, reader, logger))
            {
                logger.LogMessage("*** ERROR *** Failed to read manifest header");
                return null;
            }

            List<C> commandList = new List<C>();

            // Read individual commands from file
            // PalPackageCommandParser.ParseCommand converts a line into a CommandBase
            string line;
            while ((line = reader.ReadCooked()) != null)
            {
                if (logger.DebugMode)
                    logger.LogMessage("*** Line {0}: PACKAGE COMMAND: '{1}'", reader.LineNumber, line);

                PalPackageCommandParser parser = new PalPackageCommandParser(debugLogger);

                // A null command fails the whole file, while Nop commands are dropped before the
                // type check and never reach Commands.
                CommandBase cmd = parser.ParseCommand(line);

                if (cmd == null) {
                    logger.LogMessage("*** ERROR *** Line {0}: invalid command", reader.LineNumber);
                    return null;
                }

                if (cmd.CommandClass == CommandClass.Nop) {
                    continue;
                }

                // The source location is stamped on each kept command; the engine uses it in its
                // log and error messages.
                cmd.ManifestFilename   = packageLocation;
                cmd.ManifestLineNumber = reader.LineNumber;
                cmd.ManifestText       = line;

                // A line whose command type doesn't fit C, e.g. a verify line in a
                // manifest, is rejected.
                C typed = cmd as C;
                if (typed == null) {
                    logger.LogMessage("*** ERROR *** Line {0}: invalid command", reader.LineNumber);
                    return null;
                }
                commandList.Add(typed);
            }

            dat.Commands = commandList.ToArray();

            return dat;
        }
            
    }
}
