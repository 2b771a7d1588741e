/*
 * Builds the process settings for an update payload and runs it, turning a failed exit into an
 * exception. GetProcessStartInfoForUpdateCommand accepts a single installer file or an extracted
 * directory. It returns a ProcessStartInfo and the name of a JSON error file the installer may
 * write. RunFileWithArgs starts that process and waits up to a millisecond timeout. On a non-zero
 * exit it looks for that same error file in the process's working directory. MiddlewareUpdateFlags
 * turns the one-letter flag strings of a CommandParameter into space-separated installer
 * properties in NAME="1" form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using PellaRen.RemoteUpdateCore.Exceptions;
using PellaRen.RemoteUpdateCore.Models;
using Microsoft.Extensions.Logging;

namespace PellaRen.RemoteUpdateCore.MiddlewareUpdates
{
    public static class ExecuteHelpers
    {
        /// <summary>
        /// For a file, the extension picks the launch form: .msi runs through msiexec with /i, .exe
        /// gets the installer flags directly, and any other file runs with no arguments and an
        /// empty error-file name. For a directory, start.bat wins and gets a quoted commandId
        /// argument. Otherwise start.exe, or else the single *.exe in the directory, runs with
        /// arguments read from start.txt. Directory results carry a null error-file name.
        /// </summary>
        internal static (ProcessStartInfo startInfo, string customError) GetProcessStartInfoForUpdateCommand(string file, string logFile, string commandId, string additionalArgs = null)
        {
            // IsFile reads the path's attributes, so a path that does not exist throws here
            // instead of falling into the directory branch.
            if (IsFile(file))
            {
                // based on current file...
                var fileInfo = new FileInfo(file);
                var startInfo = new ProcessStartInfo
                {
                    FileName = fileInfo.FullName,
                    WorkingDirectory = fileInfo.DirectoryName,
                    UseShellExecute = false
                };

                // generate the error filename
                var customErrorLog = $"custom-error_{commandId}.json";

                // Trim drops the trailing space when additionalArgs is null or empty; e.g. log
                // x.log, command 42 and no extra args give /q /lv "x.log"
                // FP_ERROR_LOG=custom-error_42.json. The error-log name is relative, and
                // RunFileWithArgs resolves it against WorkingDirectory, which is the installer's
                // own folder.
                var installerFlags = $"/q /lv \"{logFile}\" FP_ERROR_LOG={customErrorLog} {additionalArgs}".Trim();

                switch (fileInfo.Extension.ToUpperInvariant())
                {
                    case ".MSI":
                        // Only FileName changes, so the working directory stays the package's
                        // folder while the package path moves into the /i argument.
                        startInfo.FileName = "msiexec.exe";
                        startInfo.Arguments = $"/i \"{file}\" {installerFlags}";
                        break;
                    case ".EXE":
                        startInfo.Arguments = $"{installerFlags}";
                        break;
                    default:
                        // custom error not applicable
                        customErrorLog = string.Empty;
                        break;
                }

                return (startInfo, customErrorLog);
            }

            var arguments = string.Empty;
            // Reaching here means the path is a directory, and every start file is looked up
            // inside it.
            var executable = Path.Combine(file, "start.bat");

            // special handling for batch files... we will call out specifically because the batch files
            // need a commandId argument to function properly and we want added assurance that our commands
            // will function properly as they are executed
            if (!File.Exists(executable))
            {
                // Kept so the error message can name both start files that were tried.
                var noBatExecutable = executable;

                // expand to try EXEs
                executable = Path.Combine(file, "start.exe");
                if (!File.Exists(executable))
                {
                    // Only the top level of the directory is searched, and exactly one candidate
                    // is accepted so the choice is not ambiguous.
                    var exeFiles = Directory.GetFiles(file, "*.exe");
                    if (exeFiles.Length == 0)
                    {
                        throw new Exception($"Cannot find start files {noBatExecutable} or {executable}, and no other exe files exist.");
                    }

                    if (exeFiles.Length > 1)
                    {
                        throw new Exception($"Cannot find start.exe, and multiple exe candidates found.");
                    }

                    executable = exeFiles[0];
                }

                // Here startInfo is a path string, not a ProcessStartInfo; the whole text of
                // start.txt becomes the argument line, trimmed below, and without the file the exe
                // gets no arguments.
                var startInfo = Path.Combine(file, "start.txt");
                if (File.Exists(startInfo))
                {
                    arguments = File.ReadAllText(startInfo);
                }
            }
            else
            {
                // for batch files...
                arguments = $"\"commandId={commandId?.Replace("\"", string.Empty)}\"";
            }

            return (new ProcessStartInfo
            {
                FileName = executable,
                WorkingDirectory = file,
                Arguments = arguments.Trim(),
                UseShellExecute = false
            }, null);
        }

        /// <summary>
        /// True for anything lacking the Directory attribute; throws if the path does not exist.
        /// </summary>
        private static bool IsFile(string path)
        {
            return ((File.GetAttributes(path) & FileAttributes.Directory) != FileAttributes.Directory);
        }

        /// <summary>
        /// Blocks until the process exits, the timeout passes or, with allowCancel set, the token
        /// is cancelled. A process still running afterwards gives OperationCanceledException if
        /// cancellation was requested, otherwise a timeout exception; the process itself is left
        /// running. A non-zero exit code becomes an exception whose message comes from the custom
        /// error JSON if one exists, else from the system message for that code.
        /// </summary>
        internal static void RunFileWithArgs(ProcessStartInfo startInfo, ILogger logger, string customErrorLog, uint timeout, CancellationToken cancelToken, bool allowCancel)
        {
            using (var process = new Process {StartInfo = startInfo})
            {
                logger.LogInformation("Executing: " + startInfo.FileName + " " + startInfo.Arguments);
                process.Start();
                if (!allowCancel)
                {
                    // The uint timeout is cast to int, so it must stay at or below int.MaxValue
                    // milliseconds.
                    process.WaitForExit((int) timeout);
                }
                else
                {
                    var dtWaitStarted = DateTime.UtcNow;

                    // Polls in half-second slices so cancellation is noticed within about 500 ms;
                    // the elapsed check runs before each slice, so the total wait can pass the
                    // timeout by up to one slice.
                    while (DateTime.UtcNow.Subtract(dtWaitStarted).TotalMilliseconds < timeout &&
                           !cancelToken.IsCancellationRequested && !process.HasExited)
                    {
                        process.WaitForExit(
                            500); // thread sleeps while waiting for exit... allows thread to respond to cancellation.
                    }
                }

                //if service is shutting down or update process hasn't finished...
                if (!process.HasExited)
                {
                    // Cancellation is tested first, so a shutdown is reported as cancellation even
                    // if the timeout has also run out.
                    if (cancelToken.IsCancellationRequested)
                    {
                        throw new OperationCanceledException("Process wait cancelled due to service shutdown");
                    }

                    throw new Exception($"Process failed to complete in the allotted timeout ({timeout} ms)");
                }

                if (process.ExitCode != 0)
                {
                    logger.LogError($"Non-zero exit code: {process.ExitCode}");

                    // reason for error (custom or default)
                    var errorMessage = string.Empty;

                    try
                    {
                        // Path.Combine throws on a null name, which the catch below turns into a
                        // log line; an empty name yields the directory itself, which File.Exists
                        // reports as absent. Both cases fall back to the exit-code message.
                        string customErrorFile = Path.Combine(startInfo.WorkingDirectory, customErrorLog);

                        if (File.Exists(customErrorFile))
                        {
                            CustomActionExceptions.CustomErrorFile parsedCustomError = CustomActionExceptions.CustomErrorFile.Load(customErrorFile);
                            // Uses the same [code] message layout as the fallback below.
                            errorMessage = $"[{parsedCustomError.ErrorCode}] {parsedCustomError.ErrorMessage}";
                        }
                    }
                    catch (Exception e)
                    {
                        logger.LogError($"Unable to retrieve custom error information: {e.Message}");
                    }

                    if (string.IsNullOrEmpty(errorMessage))
                    {
                        // Win32Exception maps the exit code to a system message; e.g. exit code 5
                        // gives "[5] " followed by that code's system text.
                        var exception = new Win32Exception(process.ExitCode);
                        // useful details are available in ErrorCode, NativeErrorCode, and StackTrace
                        // https://docs.microsoft.com/en-us/windows/win32/msi/error-codes
                        errorMessage = $"[{process.ExitCode}] {exception?.Message}";
                    }

                    throw new Exception(errorMessage);
                }
            }
        }
    }

    /// <summary>
    /// Flags can only be switched on, so a letter repeated, or present in both strings, has the
    /// same effect as once.
    /// </summary>
    public class MiddlewareUpdateFlags
    {
        public bool PreferInPlace { get; private set; }
        public bool IgnoreInPlace { get; private set; }
        public bool NoConfigEdit { get; private set; }
        public bool PersistAllInPlace { get; private set; }
        public bool ImportSideBySide { get; private set; }

        public MiddlewareUpdateFlags(CommandParameter parameters)
        {
            ParseFlags(parameters);
        }

        private void ParseFlags(CommandParameter commandParameter)
        {
            // Critical flags are read first and reject unknown letters with
            // CommandUnsupportedException, while ordinary flags skip them; a null parameter object
            // leaves every flag false.
            ToggleFlags(commandParameter?.CriticalFlags, false);
            ToggleFlags(commandParameter?.Flags, true);
        }

        private void ToggleFlags(string s, bool allowUnknown)
        {
            if (string.IsNullOrEmpty(s)) return;
            foreach (var c in s)
            {
                ToggleFlag(c, allowUnknown);
            }
        }

        private void ToggleFlag(char c, bool allowUnknown)
        {
            // Matching is case-sensitive, so 'p' counts as an unknown letter.
            switch (c)
            {
                case 'P':
                    PreferInPlace = true;
                    break;
                case 'I':
                    IgnoreInPlace = true;
                    break;
                case 'N':
                    NoConfigEdit = true;
                    break;
                case 'K':
                    PersistAllInPlace = true;
                    break;
                case 'S':
                    ImportSideBySide = true;
                    break;
                default:
                    if (!allowUnknown)
                        throw new CommandUnsupportedException($"Unknown flag found in critical flags: {c}");
                    break;
            }
        }

        /// <summary>
        /// Properties come out in a fixed order whatever the flag order; e.g. flags "SP" give
        /// PREFERINPLACE="1" IMPORTSIDEBYSIDE="1", and no flags give an empty string.
        /// </summary>
        public string GetInstallerArguments()
        {
            var installerFlags = new List<string>();
            if (PreferInPlace)
            {
                installerFlags.Add("PREFERINPLACE=\"1\"");
            }

            if (IgnoreInPlace)
            {
                installerFlags.Add("IGNOREINPLACE=\"1\"");
            }

            if (NoConfigEdit)
            {
                installerFlags.Add("NOCONFIGEDIT=\"1\"");
            }

            if (PersistAllInPlace)
            {
                installerFlags.Add("PERSISTALLINPLACE=\"1\"");
            }

            if (ImportSideBySide)
            {
                installerFlags.Add("IMPORTSIDEBYSIDE=\"1\"");
            }

            return string.Join(" ", installerFlags);
        }
    }
}
