/*
 * Entry point that picks one mode from the command line: register or remove the Windows service
 * through installutil, activate with a key, run the service in the console until a console control
 * event, or hand it to the service control manager. Install, uninstall and most activation
 * outcomes end the process themselves with Environment.Exit. The console and service modes share
 * the one RemoteUpdateSvc created in Main. Errors that reach Main are printed to the console, not
 * rethrown.
 */
using PellaRen.Common.CommandLine;
using PellaRen.RemoteUpdateCore;
using PellaRen.Windows;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace RemoteUpdateService
{
    static class Program
    {
        /// <summary>
        /// Options known to CommandLineProcessor; Main looks values up by LongName, and only
        /// activate carries a string, while force defaults to false so PerformActivation can cast
        /// it directly.
        /// </summary>
        internal static CommandArgument[] _availableAruments = new CommandArgument[]
        {
            new CommandArgument
            {
                ShortName = "d",
                LongName = "debug",
                Type = CommandArgumentType.Boolean
            },
            new CommandArgument
            {
                ShortName = "u",
                LongName = "uninstall",
                Type = CommandArgumentType.Boolean
            },
            new CommandArgument
            {
                ShortName = "i",
                LongName = "install",
                Type = CommandArgumentType.Boolean
            },
            new CommandArgument
            {
                ShortName = "a",
                LongName = "activate",
                Type = CommandArgumentType.String,
                HelpMessage = "Perform activation using the specified activation key"
            },
            new CommandArgument
            {
                ShortName = "f",
                LongName = "force",
                Type = CommandArgumentType.Boolean,
                DefaultValue = false,
                HelpMessage = "Overwrite any existing registration data. Must be used with -activate"
            }
        };

        /// <summary>
        /// Manual-reset and initially unsignalled; only console mode waits on it, and a console
        /// control event signals it.
        /// </summary>
        private static readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
        private static RemoteUpdateSvc _service;

        static void Main(string[] args)
        {
            // Services start with the system directory as working directory; pointing it at the
            // executable's folder makes relative paths resolve beside the program.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Registered before any mode runs so an unhandled crash in any of them reaches the
            // dump generator.
            AppDomain.CurrentDomain.UnhandledException += CrashDumpGenerator.OnUnhandledException;
            _service = new RemoteUpdateSvc();
            try
            {
                var commandLine = new CommandLineProcessor(args, _availableAruments);

                // Checked in fixed priority: install, uninstall, activate, debug, then service;
                // e.g. "-i -a KEY" only installs.
                if (commandLine["install"])
                {
                    InstallService(isInstall: true);
                }
                else if (commandLine["uninstall"])
                {
                    InstallService(isInstall: false);
                }
                else if (!string.IsNullOrEmpty(commandLine["activate"]?.ToString()))
                {
                    PerformActivation(commandLine);
                }
                else if (Debugger.IsAttached || commandLine["debug"])
                {
                    // An attached debugger also selects console mode, so no -d flag is needed
                    // under a debugger; args go unchanged to the service start.
                    SimulateService(args);
                }
                else
                {
                    // Blocks until the service control manager stops the service.
                    ServiceBase.Run(_service);
                }
            }
            catch (InvalidProgramException)
            {
                // An InvalidProgramException is reported as a command-line problem with a short
                // message instead of the full exception text.
                Console.WriteLine($"Error processing command line (probably an invalid option or syntax)");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Runs the real start and stop code: start returns once the host is launched, the main
        /// thread blocks until a console control event sets _stopEvent, then stop cancels and waits
        /// for the host before the handler is removed.
        /// </summary>
        private static void SimulateService(string[] args)
        {
            EventHandler<ConsoleEventArgs> consoleEventHandler = (e, eventArgs) =>
            {
                _stopEvent.Set();
                eventArgs.Handled = true;
            };
            ConsoleEvent.ConsoleControl += consoleEventHandler;
            _service.SimulateStart(args);

            _stopEvent.WaitOne();
            _service.SimulateStop();

            ConsoleEvent.ConsoleControl -= consoleEventHandler;
        }

        private static void InstallService(bool isInstall)
        {
            StringBuilder argBuilder = new StringBuilder();
            if (!isInstall)
                argBuilder.Append("/u ");
            // Uninstall yields /u /LogToConsole=false then the quoted assembly path; the quotes
            // keep a path with spaces as one argument.
            argBuilder.AppendFormat("/LogToConsole=false \"{0}\"", Assembly.GetEntryAssembly().Location);

            // installutil.exe comes from the running runtime's directory, so it matches the
            // framework the service uses.
            var startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "installutil.exe"),
                Arguments = argBuilder.ToString(),
                UseShellExecute = false
            };
            var process = Process.Start(startInfo);
            process.WaitForExit();
            // Ends the process with installutil's exit code so a caller can tell whether
            // registration worked.
            Environment.Exit(process.ExitCode);
        }

        private static void PerformActivation(CommandLineProcessor commandLine)
        {
            // A non-string or whitespace-only key returns without contacting anything, and Main
            // then ends normally.
            if (!(commandLine["activate"] is string key))
                return;

            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            try
            {
                var timeout = PellaRen.AssetManagement.Client.AssetManagementSettings.GetSettings().ActivationLockTimeoutInMilliseconds;
                PellaRen.AssetManagement.Client.AssetManagementClient.Activate(PellaRen.AssetManagement.Client.AssetManagementSettings.GetSettings().ActivationUrl, key,
                    timeout, (bool)commandLine["force"], message => Console.WriteLine(message));

            }
            catch (Exception e) when (!(e is PellaRen.AssetManagement.Client.ActivationException aex) || aex.ActivationError != PellaRen.AssetManagement.Client.ActivationError.Active)
            {
                // The filter lets an ActivationException whose error is Active bypass this
                // handler; it reaches Main's general catch and is printed, skipping Exit(0). Every
                // other failure prints and exits with -1.
                Console.WriteLine($"Error: {e}");
                Environment.Exit(-1);
            }

            Environment.Exit(0);
        }
    }
}
