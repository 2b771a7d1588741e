/*
 * Handles a crash of the process: it records the exception, shuts down the loggers and, unless
 * disabled, writes a full-memory dump. LoadConfiguration reads two app settings that can turn
 * dumps off or move their directory, and SetMsrLogger and SetServiceEventLogger supply the logging
 * sinks. The overload taking UnhandledExceptionEventArgs fits the AppDomain.UnhandledException
 * event and turns whatever it receives into an Exception before passing it on. Each step catches
 * its own failures and reports them to the console, so later steps still run.
 */
using ICSharpCode.SharpZipLib.Zip;
using MsrLib.Logging;
using PellaRen.Windows;
using WelsaLor.Logging;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace WelsaLor.Utilities
{
    public static class UnhandledExceptionReceiver
    {
        public const string DefaultCrashDumpDirectory = @"%PROGRAMDATA%\PayVendor\Freeway Commerce Connect\dmp";
        public const string EnableDumpFileGenerationKeyName = "generateDumpFileOnCrash";
        public const string CrashDumpFileDirectoryKeyName = "crashDumpFileDir";
        /// <summary>
        /// Starts as the default directory with its environment variables expanded;
        /// LoadConfiguration may replace it.
        /// </summary>
        public static string CrashDumpDirectory { get; set; } = Environment.ExpandEnvironmentVariables(@"%PROGRAMDATA%\PayVendor\Freeway Commerce Connect\dmp");
        /// <summary>
        /// On by default; only the setting value "FALSE" turns it off.
        /// </summary>
        public static bool GenerateDumpFileOnCrash { get; set; } = true;

        static private IMsrLogger MsrLogger { get; set; }
        static private EventLog ServiceEventLogger { get; set; }

        /// <summary>
        /// Each setting is read in its own try block, so a failure on one still lets the other
        /// load; missing or empty values keep the current values.
        /// </summary>
        public static void LoadConfiguration()
        {
            try
            {
                string generateDumpFileSetting = ConfigurationManager.AppSettings.Get(EnableDumpFileGenerationKeyName);
                if (!string.IsNullOrEmpty(generateDumpFileSetting))
                {
                    // The comparison ignores case, so "false" also disables dumps, while values
                    // such as "0" or "no" leave them on.
                    if (string.Equals(generateDumpFileSetting,  "FALSE", StringComparison.InvariantCultureIgnoreCase))
                    {
                        Console.Out.WriteLine("Crash dump file generation has been disabled");
                        GenerateDumpFileOnCrash = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine(string.Format("Error retrieving {0} setting: {1}", nameof(EnableDumpFileGenerationKeyName), ex));
            }

            try
            {
                string generateDumpFileLocationSetting = ConfigurationManager.AppSettings.Get(CrashDumpFileDirectoryKeyName);
                if (!string.IsNullOrEmpty(generateDumpFileLocationSetting))
                {
                    // Environment variables in the setting are expanded, so it can use the same
                    // form as the default directory.
                    generateDumpFileLocationSetting = Environment.ExpandEnvironmentVariables(generateDumpFileLocationSetting);
                    if (generateDumpFileLocationSetting != CrashDumpDirectory)
                    {
                        Console.Out.WriteLine(@"Crash dump file generation directory has been changed to: [" + generateDumpFileLocationSetting  + "]");
                        CrashDumpDirectory = generateDumpFileLocationSetting;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine(string.Format("Error retrieving {0} setting: {1}", nameof(CrashDumpFileDirectoryKeyName), ex));
            }
        }

        public static void SetMsrLogger(IMsrLogger logger)
        {
            MsrLogger = logger;
        }

        public static void SetServiceEventLogger(EventLog logger)
        {
            ServiceEventLogger = logger;
        }

        /// <summary>
        /// A null event argument, a null exception object, and a thrown object that is not an
        /// Exception are each wrapped in a new Exception describing the case, so the other overload
        /// always gets a non-null exception.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            //Start by setting up our exception to be handled:
            if (e == null)
            {
                OnUnhandledException(new Exception("UnhandledException event raised but e was null!"));
                return;
            }

            Exception unhandledEx = e.ExceptionObject as Exception;
            if (unhandledEx == null)
            {
                if (e.ExceptionObject == null)
                {
                    unhandledEx = new Exception("(UnhandledException event raised but ExceptionObject is null!)");
                }
                else
                {
                    unhandledEx = new Exception("The unhandled exception doesn't derive from Exception. Type: " + e.ExceptionObject.GetType().AssemblyQualifiedName);
                }
            }

            OnUnhandledException(unhandledEx);
        }

        public static void OnUnhandledException(Exception unhandledEx)
        {
            if (unhandledEx == null)
            {
                unhandledEx = new Exception("(OnUnhandledException called but unhandledEx is null!)");
            }

            // Logging is skipped when neither sink has been set, and it runs before the loggers
            // are shut down.
            if (null != ServiceEventLogger || null != MsrLogger)
            {
                LogUnhandledException(unhandledEx);
            }

            // A failure while shutting down the loggers is caught so the dump is still attempted.
            try
            {
                WelsaLorLogger.ShutdownLoggers();
            }
            catch (Exception shutDownLoggersException)
            {
                Console.Out.WriteLine(string.Format("Error: Exception thrown shutting down loggers: {0}", shutDownLoggersException));
            }

            if (UnhandledExceptionReceiver.GenerateDumpFileOnCrash)
            {
                CreateDumpFile();
            }
        }

        /// <summary>
        /// Writes to the Windows event log first, with event id 101; if that throws, the failure is
        /// noted through MsrLogger or, failing that, the console. The exception itself is then
        /// always offered to MsrLogger at Debug level, with the console as the fallback.
        /// </summary>
        private static void LogUnhandledException(Exception unhandledEx)
        {
            //Try to log with service first, if not, use logger:
            try
            {
                ServiceEventLogger?.WriteEntry(string.Format("The ship's going down! {0}", unhandledEx), EventLogEntryType.Error, 101);
            }
            catch (Exception serviceEx)
            {
                try
                {
                    MsrLogger?.LogMessage(MsrLogLevel.Debug, string.Format("Warning: Service does not have write permission to the event log: {0}", serviceEx));
                }
                catch (Exception loggerEx)
                {
                    Console.Out.WriteLine(string.Format("Warning: Service does not have write permission to the event log: {0}", serviceEx));
                    Console.Out.WriteLine(string.Format("Error: Exception writing to service log: {0}", loggerEx));
                }
            }

            try
            {
                MsrLogger?.LogMessage(MsrLogLevel.Debug, string.Format("Error: Unhandled exception in service: {0}", unhandledEx));
            }
            catch (Exception loggerEx2)
            {
                Console.Out.WriteLine(string.Format("Unhandled exception in service: {0}", unhandledEx));
                Console.Out.WriteLine(string.Format("Error: Exception writing to service log: {0}", loggerEx2));
            }

        }

        private static void CreateDumpFile()
        {
            try
            {
                // The name is the entry assembly's name plus a year-month-day-hour-minute-second
                // stamp, so two crashes in the same second produce the same name.
                string dumpFileName = string.Format("{0}-{1:yyyy-MM-dd-HH-mm-ss}.dmp", Assembly.GetEntryAssembly().GetName().Name, DateTime.Now);

                // CreateDirectory also builds any missing parent folders.
                if (!Directory.Exists(CrashDumpDirectory))
                {
                    Directory.CreateDirectory(CrashDumpDirectory);
                }

                string dumpFilePath = Path.Combine(CrashDumpDirectory, dumpFileName);
                // CreateNew throws if the file already exists instead of overwriting an earlier
                // dump; that error is caught below and printed.
                using (FileStream fs = new FileStream(dumpFilePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 8))
                {
                    CrashDumpGenerator.Write(fs.SafeFileHandle, CrashDumpGenerator.Option.WithFullMemory, CrashDumpGenerator.ExceptionInfo.Present);
                    Console.Out.WriteLine("Wrote dump file to " + dumpFilePath);
                }
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine(string.Format("Error writing dump file: {0}", ex));
            }
        }
    }
}
