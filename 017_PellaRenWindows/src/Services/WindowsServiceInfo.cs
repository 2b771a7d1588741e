/*
 * Implements IServiceInfo for Windows: finds a service's executable path in the registry, reads
 * appSettings from a config file, and starts or stops services and executables. Service work goes
 * through the service controller factory and process work through the process controller factory.
 * The public constructor uses the shared factory instances, and the internal one accepts any pair
 * and rejects nulls. Starting a service waits for Running and checks again after a pause, while
 * starting an executable checks after a longer pause; either throws InvalidOperationException if
 * the target has stopped. StopExecutable kills every process whose executable path matches, and
 * several methods take a logger they never use.
 */
using PellaRen.Common.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Threading;
using EmbeddedConfigurationManager = System.Configuration.ConfigurationManager;

namespace PellaRen.Windows.Services
{
    public class WindowsServiceInfo : IServiceInfo
    {
        private readonly IRusServiceControllerFactory _serviceFactory;
        private readonly IRusProcessControllerFactory _processFactory;

        public WindowsServiceInfo()
            : this(RusServiceControllerFactory.Instance, RusProcessControllerFactory.Instance)
        {
        }

        internal WindowsServiceInfo(
            IRusServiceControllerFactory serviceFactory,
            IRusProcessControllerFactory processFactory)
        {
            _serviceFactory = serviceFactory ?? throw new ArgumentNullException(nameof(serviceFactory));
            _processFactory = processFactory ?? throw new ArgumentNullException(nameof(processFactory));
        }

        public string GetServicePath(string serviceName, string defaultPath = "")
        {
            // The service name is appended as is to the services key under HKEY_LOCAL_MACHINE.
            string keyPath = @"SYSTEM\CurrentControlSet\Services\" + serviceName;
            using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath))
            {
                if (key == null)
                {
                    return defaultPath;
                }

                // Strips surrounding quotes and expands environment variables; for example
                // "%SystemRoot%\svc.exe" in quotes becomes the expanded path, and a missing
                // ImagePath value yields defaultPath.
                string result = Environment.ExpandEnvironmentVariables(key.GetValue("ImagePath", defaultPath).ToString().Trim('"'));
                return result;
            }
        }

        public KeyValueConfigurationCollection GetConfigSettings(string configPath)
        {
            // A missing file gives null rather than an exception, so callers must check for null.
            if (!File.Exists(configPath))
            {
                return null;
            }

            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = configPath;

            var configFile = EmbeddedConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            // The null-conditionals mean a configuration without appSettings also gives null.
            var settingsCollection = configFile?.AppSettings?.Settings;
            return settingsCollection;
        }

        public bool ExistsService(ILogger logger, string name)
        {
            var result = _serviceFactory.TryGetByName(name, out var controller);
            // The controller is only used to prove the service exists, so it is disposed at once.
            controller?.Dispose();
            return result;
        }

        public void StartService(ILogger logger, string name, IReadOnlyList<string> arguments = null)
        {
            logger.LogDebug(FormattableString.Invariant($"Starting service with the specified name and arguments. Name: {name}, Arguments: {Stringify(arguments)}"));

            using IRusServiceController controller = _serviceFactory.Create(name);

            // A service that is already running is left as is, with no wait or check.
            if (controller.Status == RusServiceStatus.Running)
            {
                return;
            }

            // A service that is already starting is not started again; the code only waits for it.
            if (controller.Status != RusServiceStatus.StartPending)
            {
                controller.Start(arguments);
            }

            // Throws a timeout exception if Running is not reached within 5 seconds.
            controller.WaitForStatus(RusServiceStatus.Running, TimeSpan.FromSeconds(5));

            // After 3 seconds the status is read again, to catch a service that reached Running
            // and then stopped.
            Thread.Sleep(3000);
            if (controller.Status != RusServiceStatus.Running)
            {
                throw new InvalidOperationException("The service started successfully, but did not stay running.");
            }
        }

        public void StopService(ILogger logger, string name)
        {
            logger.LogDebug("Stopping service with the specified name. Name: " + name);

            using IRusServiceController controller = _serviceFactory.Create(name);

            // Stopping a service that is already stopped does nothing.
            if (controller.Status == RusServiceStatus.Stopped)
            {
                return;
            }

            if (controller.CanStop)
            {
                controller.Stop();
                // Throws a timeout exception if Stopped is not reached within 5 seconds.
                controller.WaitForStatus(RusServiceStatus.Stopped, TimeSpan.FromSeconds(5));
                return;
            }

            throw new InvalidOperationException("Service '" + name + "' does not support the `Stop` operation.");
        }

        public bool ExistsExecutable(ILogger logger, string filePath) => File.Exists(filePath);

        public void StartExecutable(ILogger logger, string filePath, string arguments = null)
        {
            logger.LogDebug("Starting executable with the specified arguments. Executable: " + filePath + ", Arguments: " + (arguments ?? "<none>"));

            // Disposing the controller at the end of the method releases the Process object; it
            // does not end the started process.
            using var process = _processFactory.Start(filePath, arguments);
            // After 8 seconds a process that has already exited counts as a failed start.
            Thread.Sleep(8000);
            if (process.HasExited)
            {
                throw new InvalidOperationException("The executable started successfully, but did not stay running.");
            }
        }

        public void StopExecutable(ILogger logger, string filePath)
        {
            logger.LogDebug("Stopping all running instances of the specified executable. Executable: " + filePath);
            // Each returned controller is killed and then disposed, because the caller owns every
            // controller GetProcessesByPath returns.
            foreach (var process in _processFactory.GetProcessesByPath(filePath))
            {
                logger.LogInformation(string.Format("Killing instance of executable. Process name: {0}, Process ID: {1}", process.Name, process.Id));
                process.Kill();
                process.Dispose();
            }
        }

        internal static string Stringify(IReadOnlyList<string> arguments)
        {
            if (arguments == null)
            {
                return "<none>";
            }

            var builder = new StringBuilder();
            builder.Append("[");
            using (var enumerator = arguments.GetEnumerator())
            {
                void AppendCurrent()
                {
                    builder.Append('"');
                    // Backslashes are doubled before quotes are escaped, so the backslash added in
                    // front of a quote is not doubled again.
                    builder.Append(enumerator.Current
                        .Replace("\\", "\\\\")
                        .Replace("\"", "\\\""));
                    builder.Append('"');
                }

                // The first item is written with no comma and each later item is preceded by one,
                // so no comma trails the list.
                if (enumerator.MoveNext())
                {
                    AppendCurrent();
                    while (enumerator.MoveNext())
                    {
                        builder.Append(',');
                        AppendCurrent();
                    }
                }
            }
            builder.Append("]");
            return builder.ToString();
        }
    }
}
