/*
 * Hosts the SusannaSvc service. It reads the command-line switches, then either runs installutil
 * to install or uninstall the service, performs activation with a key, or runs the service. The
 * install and activation paths end the process with Environment.Exit, so RunTheApp is reached only
 * when neither switch is given. While the service runs, a console handler or a Unix signal stops
 * it once through SimulateStop, using the static svc field that RunTheApp sets.
 */
using WelsaLor.Logging;
using CommandArg = WelsaLor.Utilities.CommandArg;
using CommandLineProcessor = WelsaLor.Utilities.CommandLineProcessor;
using UnhandledExceptionReceiver = WelsaLor.Utilities.UnhandledExceptionReceiver;

namespace FreewaySusannaService;

using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Mono.Unix;
using Mono.Unix.Native;

/// <summary>
/// Matches the Windows console control handler callback; returning true tells Windows the event was
/// handled.
/// </summary>
public delegate bool CtrlHandler(HandlerEvent evt);

public enum HandlerEvent : uint
{
    ControlC = 0,
    ControlBreak = 1,
    CloseButton = 2,
    Logoff = 5,
    Shutdown = 6
}

public static class Program
{
    /// <summary>
    /// Held in a static field so the delegate behind the native function pointer stays reachable
    /// and is not garbage-collected while Windows can still call it.
    /// </summary>
    static CtrlHandler _ctrlHandler;
    static SusannaSvc svc;
    static WelsaLorLogger _logger;

    [DllImport("kernel32", SetLastError = true)]
    static extern bool AllocConsole();

    [DllImport("kernel32", SetLastError = true)]
    static extern bool SetConsoleCtrlHandler(IntPtr handlerRoutine, bool bAdd);

    /// <summary>
    /// The event type is ignored. The first call stops the service and clears svc, so any later
    /// event returns false and falls through to default handling.
    /// </summary>
    static bool ConsoleEventHandler(HandlerEvent evt)
    {
        if (svc != null) {
            SimulateStopHandler(svc);
            svc = null;
            return true;
        }
        return false;
    }

    static void SimulateStopHandler(object svc)
    {
        ((SusannaSvc) svc).SimulateStop();
    }

    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    static void Main(string[] args)
    {
        UnhandledExceptionReceiver.LoadConfiguration();
        // Relative paths resolve next to the executable rather than in the directory the process
        // was started from.
        Environment.CurrentDirectory = Path.GetDirectoryName(typeof(Program).Assembly.Location);

        CommandLineProcessor cs = new(args, new CommandArg[] {
            new() { shortName = "d", longName = "debug"},
            new() { shortName = "u", longName = "uninstall"},
            new() { shortName = "i", longName = "install"},
            new() { longName = "logtoconsole", defValue = false},
            new() { longName = "activate", type = WelsaLor.Utilities.ArgType.String, helpMessage = "Perform activation using the specified activation key" },
            new() { longName = "force", defValue = false, helpMessage = "Overwrite any existing registration data. Must be used with -activate" }
        });

        // PerformInstallFunction and PerformActivation each exit the process when their switch is
        // set. Install or uninstall therefore wins over activation, and the service runs only when
        // neither is given.
        PerformInstallFunction(cs);
        PerformActivation(cs);
        RunTheApp(cs, args);
    }

    static void PerformInstallFunction(CommandLineProcessor cs)
    {
        if (!(bool)cs["uninstall"] && !(bool)cs["install"])
        {
            return;
        }

        // installutil.exe is taken from the current runtime's directory; it runs the Installer
        // classes in this assembly.
        ProcessStartInfo pi = new ProcessStartInfo
                              {FileName = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "installutil.exe")};
        StringBuilder sb = new StringBuilder();
        if ((bool)cs["uninstall"])
        {
            sb.Append("/u ");
        }
        // For example, "-u -logtoconsole" produces: /u /LogToConsole=true "<assembly path>".
        sb.AppendFormat("/LogToConsole=" + ((bool)cs["logtoconsole"] ? "true" : "false") + " \"" + typeof(Program).Assembly.Location + "\"");
        pi.Arguments = sb.ToString();

        Console.WriteLine("Performing install function: " + pi.FileName + " " + pi.Arguments);
        pi.UseShellExecute = false;
        Process proc = Process.Start(pi);
        // installutil's exit code becomes this process's exit code.
        proc!.WaitForExit();
        Environment.Exit(proc.ExitCode);
    }

    static void PerformActivation(CommandLineProcessor cs)
    {
        string activationKey = cs["activate"] as string;
        // A missing, empty or whitespace key skips activation and lets the service run.
        if (string.IsNullOrWhiteSpace(activationKey))
        {
            return;
        }

        try
        {
            WelsaLor.DeviceServiceAssetManagementClient
                .Activate(activationKey, (bool)cs["force"], StdOutActionCallback);
        }
        catch (Exception ex) when (ex is not PellaRen.AssetManagement.Client.ActivationException activationException
                                   || activationException.ActivationError
                                       != PellaRen.AssetManagement.Client.ActivationError.AlreadyExists)
        {
            // Failures caught by the filter are printed and exit with -1; a successful activation
            // exits with 0.
            StdOutActionCallback($"Error: {ex}");
            Environment.Exit(-1);
        }

        Environment.Exit(0);
    }

    static void StdOutActionCallback(string message)
    {
        Console.WriteLine(message);
    }

    static void RunTheApp(CommandLineProcessor cs, string[] args)
    {
        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionReceiver.OnUnhandledException;
        svc = new SusannaSvc();
        // SetLogger reads svc.EventLog and svc.ServiceLogger, so it must follow creating svc and
        // come before the service starts.
        SetLogger(svc);
        _ctrlHandler = ConsoleEventHandler;
        // Registered before the service starts, so Ctrl+C or closing the console stops the service
        // through SimulateStop. Without kernel32 (Mono on Unix), SIGINT and SIGTERM do it; the
        // signals are then released, so a second one ends the process.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            SetConsoleCtrlHandler(Marshal.GetFunctionPointerForDelegate(_ctrlHandler), true);
        else
        {
            var signals = new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            // The background thread does not keep the process alive. It waits for either signal,
            // disposes both, and then calls the same handler that Windows uses.
            new System.Threading.Thread(() => { UnixSignal.WaitAny(signals); foreach (var s in signals) s.Dispose(); ConsoleEventHandler(HandlerEvent.ControlC); }) { IsBackground = true }.Start();
        }

        if (Debugger.IsAttached || (bool)cs["debug"])
        {
            // In debug mode or under a debugger, the service starts inside this process and
            // ShutdownLoggers is not called.
            svc.SimulateStart(args);
        }
        else
        {
            System.ServiceProcess.ServiceBase.Run(svc);
            // ServiceBase.Run blocks until the service stops, and only then are the loggers shut
            // down.
            WelsaLorLogger.ShutdownLoggers();
        }
    }

    public static void SetLogger(SusannaSvc svc)
    {
        // Unhandled exceptions are then logged to the service's event log and logger.
        UnhandledExceptionReceiver.SetServiceEventLogger(svc.EventLog);
        _logger = svc.ServiceLogger;
        UnhandledExceptionReceiver.SetMsrLogger(_logger);
    }
}
