/*
 * The program parses the command line, then tries a series of one-shot maintenance actions:
 * install or uninstall, key management, performance counter registration, certificate generation
 * and activation. Each action ends the process with Environment.Exit when its switch is given.
 * Only when no such switch is set does it build the shared logger and FCC client and run the
 * service, either in this console (debug switch or attached debugger) or under the service control
 * manager. The static logger must be assigned before RunTheApp, which passes it to the service.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using PellaRen.AssetManagement.Client;
using OperaServiceLibrary;
using WelsaLor;
using WelsaLor.Certificate;
using WelsaLor.Utilities;
using Environment = System.Environment;
using TardisLib;
using System.Runtime.ExceptionServices;

namespace FigaroService
{
	public static class Program
	{
		static FigaroSvc svc;
		static Logger logger;
		/// <summary>
		/// Runs installutil.exe from the current runtime's directory against this assembly and
		/// exits with installutil's exit code. If both switches are set, /u is still added, so
		/// uninstall takes effect.
		/// </summary>
		static void PerformInstallFunction(CommandLineProcessor cs)
		{
			// are we doing an install or uninstall
			if (!((bool)cs["uninstall"] || (bool)cs["install"]))
				return;

			ProcessStartInfo startInfo = new ProcessStartInfo();
			startInfo.FileName = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "installutil.exe");

			StringBuilder sb = new StringBuilder();
			if ((bool)cs["uninstall"])
				sb.Append("/u ");
			// The assembly path is quoted so install folders containing spaces still form one
			// argument.
			sb.AppendFormat("/LogToConsole=false \"{0}\"", typeof(Program).Assembly.Location);

			startInfo.Arguments = sb.ToString();
			Console.WriteLine("Performing install function: " + startInfo.FileName + " " + startInfo.Arguments);
			 
			startInfo.UseShellExecute = false;
			Process process = Process.Start(startInfo);
			process.WaitForExit();

			Environment.Exit(process.ExitCode);
		}
		static void Main(string[] args)
		{
			// Relative paths then resolve against the install folder rather than the directory the
			// process was launched from.
			Environment.CurrentDirectory = Path.GetDirectoryName(typeof(Program).Assembly.Location);

			CommandLineProcessor cs = new CommandLineProcessor(args,
				new CommandArg[]
					{
						new CommandArg { shortName = "d", longName = "debug", type = ArgType.Switch },
						new CommandArg { shortName = "u", longName = "uninstall", type = ArgType.Switch },
						new CommandArg { shortName = "i", longName = "install", type = ArgType.Switch },
						new CommandArg { longName = "perfreg", type = ArgType.Switch, defValue = false },
						new CommandArg { longName = "perfunreg", type = ArgType.Switch, defValue = false },
						new CommandArg { shortName = "S", longName = "showKeys", type = ArgType.Switch, defValue = false },
						new CommandArg { shortName = "D", longName = "delKeys", type = ArgType.Switch, defValue = false },
						new CommandArg { shortName = "G", longName = "genKeys", type = ArgType.Switch, defValue = false },						
						new CommandArg { shortName = "R", longName = "regenKeys", type = ArgType.Switch, defValue = false },
						new CommandArg { shortName = "C", longName = "CertificateGen", type = ArgType.Switch, defValue = false },
						new CommandArg {longName = "activate", type = ArgType.String, helpMessage = "Perform activation using the specified activation key" },	
						new CommandArg { longName = "force", type = ArgType.Switch, defValue = false, helpMessage = "Overwrite any existing registration data. Must be used with -activate" }
					});

			// Order matters: each call exits the process when its switch is set, so only the first
			// matching action runs and the service starts only if none matched.
			PerformInstallFunction(cs);
			PerformKeyFunctions(cs);
			PerformPerfRegFunctions(cs);
			PerformGenerateTLSCert(cs);
			PerformActivation(cs);

			// The logger is needed by the FCC client and by the service built in RunTheApp, so it
			// must be created first.
			logger = InitialLogger((bool)cs["debug"]);
			FigaroFccClient.Instance = new FigaroFccClient(logger);

			RunTheApp(cs, args);
		}

		/// <summary>
		/// Builds the logger on the service performance counters, connects unhandled-exception
		/// reporting to it, then runs database auto-recovery on Windows NT platforms and
		/// NullDBRecovery elsewhere.
		/// </summary>
		public static Logger InitialLogger(bool debug)
		{
			// Environment variables in the configured log file name are expanded; an unset setting
			// gives an empty name.
			// The counter categories must exist before the counters are opened (under Mono they do
			// not outlive the process that made them).
			FigaroPerfCounterInstallHelper.EnsureCountersRegistered();
			Logger logger = new Logger(FigaroServicePerfCounterHelper.GetInstance(), debug,
				"default", Environment.ExpandEnvironmentVariables(ConfigurationManagerEx.GetStringSetting("logFileName", "")));
			// The receiver's configuration is loaded before the logger is handed to it.
			UnhandledExceptionReceiver.LoadConfiguration();
			UnhandledExceptionReceiver.SetMsrLogger(logger);
			(Environment.OSVersion.Platform == PlatformID.Win32NT ? (IDBAutoRecovery)new DBAutoRecovery() : new NullDBRecovery()).PreformRecovery();
			return logger;
		}

		/// <summary>
		/// A self-signed certificate is created and stored only when the registry has none. The
		/// process then exits with 0, also when a certificate already existed, or with -1 on any
		/// exception.
		/// </summary>
		static void PerformGenerateTLSCert(CommandLineProcessor cs)
		{
			if ((bool)cs["CertificateGen"])
			{
				try
				{
					Console.WriteLine("Generating self signed certificate.");

					if (!CertUtils.IsCertInReg())
					{
						CertUtils.SaveCertToRegKey(CertGen.CreateSelfSignedCert());
					}

					Console.WriteLine("Generating self signed certificate, complete.");
				}
				catch (Exception exception)
				{
					Console.WriteLine(exception);
					Environment.Exit(-1);
				}
				Environment.Exit(0);
			}
		}

		static void PerformPerfRegFunctions(CommandLineProcessor cs)
		{
			// GetMode yields 0 or 1 for the switch that was given and -1 for neither. Any other
			// result throws.
			switch (cs.GetMode("perfreg", "perfunreg"))
			{
				case 0:          // perfreg
					FigaroPerfCounterInstallHelper.EnsureCountersRegistered();
					break;

				case 1:          // perfunreg
					FigaroPerfCounterInstallHelper.UnregisterCounters();
					break;

				case -1:            // mode - otherwise stay in normal running mode
					return;

				default:
					throw new InvalidProgramException();
			}

			// Registering or unregistering counters ends the process; the service is not started.
			Environment.Exit(0);
		}

		/// <summary>
		/// All the work happens in the TardisKeys constructor, which exits the process when a key
		/// switch is set.
		/// </summary>
		static void PerformKeyFunctions(CommandLineProcessor cs)
		{
			TardisKeys keys = new TardisKeys(cs);
		}

		static void PerformActivation(CommandLineProcessor cs)
		{
			string activationKey = cs["activate"] as string;

			// No activation is attempted when the option is missing, empty or whitespace.
			if (string.IsNullOrWhiteSpace(activationKey))
				return;

			try
			{
				DeviceServiceAssetManagementClient.Activate(activationKey, (bool)cs["force"], message => Console.WriteLine(message));
			}
			catch (Exception ex) when (!(ex is ActivationException aex) || aex.ActivationError != ActivationError.DUPLICATE)
			{
				// The filter leaves an ActivationException with the DUPLICATE error uncaught.
				// Every other exception is printed and the process exits with -1.
				Console.WriteLine($"Error: {ex}");
				Environment.Exit(-1);
			}
			
			Environment.Exit(0);
		}

		public static void SimulateRun(FigaroSvc svc, string[] args)
		{
			// Ctrl+C or closing the console stops the service and marks the event handled so the
			// process is not killed before the stop runs.
			// kernel32's console handler is not there under Mono: Ctrl+C comes through CancelKeyPress.
			try {
				ConsoleEvents.ConsoleEvent += (_unused, e) => { svc.SimulateStop(); e.Handled = true; };
			} catch (DllNotFoundException) {
				Console.CancelKeyPress += (_unused, e) => { svc.SimulateStop(); e.Cancel = true; };
			}

			// SimulateStart receives the raw arguments, including the switches Main already
			// parsed.
			svc.SimulateStart(args);
		}

		private static void RunTheApp(CommandLineProcessor cs, string[] args)
		{
			// The current directory is set again, this time to the application base directory,
			// before the service is built.
			Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

			// The handler is attached before the service is constructed, so failures during
			// construction are also reported.
			AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionReceiver.OnUnhandledException;
			svc = new FigaroSvc(logger, FigaroFccClient.Instance);
			UnhandledExceptionReceiver.SetServiceEventLogger(svc.EventLog);

			// The debug switch or an attached debugger runs the service in the console, where
			// Ctrl+C stops it. Otherwise it is handed to the service control manager.
			if (Debugger.IsAttached || (bool)cs["debug"])
				SimulateRun(svc, args);
			else
				ServiceBase.Run(svc);
		}
	}

	public class TardisKeys
	{
		private enum KeyMode
		{
			Invalid = -1,

			ShowKeys = 0,
			DelKeys = 1,
			GenKeys = 2,
			RegenKeys = 3
		}

		public TardisKeys(CommandLineProcessor cs)
		{
			// The switch names must stay in the same order as the enum values, since the mode
			// index is cast directly. For example, genKeys at index 2 maps to GenKeys = 2, and -1
			// maps to Invalid.
			KeyMode mode = (KeyMode)cs.GetMode("showKeys", "delKeys", "genKeys", "regenKeys");

			if (mode == KeyMode.Invalid)
				return;

			TardisManager manager = new TardisManager(new TardisServiceParameters()
			{
				KeyContainerName = "FCCTardisKey",
				ValidationPassword = "Encypted Value"
			});

			switch (mode)
			{
			case KeyMode.ShowKeys:
				manager.GetKeyInformation(Console.Out);
				break;

			case KeyMode.GenKeys:
				// The flag passed to GenerateKeys is false here and true for RegenKeys.
				manager.GenerateKeys(false, Console.Out);
				break;

			case KeyMode.DelKeys:
				manager.DeleteKeys();
				Console.WriteLine("Tardis keys deleted");
				break;

			case KeyMode.RegenKeys:
				manager.GenerateKeys(true, Console.Out);
				break;
			}

			// Machine name and MAC address are printed after every key mode except deletion.
			if (mode != KeyMode.DelKeys)
				Console.WriteLine("MachineName: " + Environment.MachineName + " MAC Address: " + UtilityFuncs.GetMacAddress(true));

			// Any key operation ends the process, so the service never starts in the same run.
			Environment.Exit(0);
		}
	}
}
