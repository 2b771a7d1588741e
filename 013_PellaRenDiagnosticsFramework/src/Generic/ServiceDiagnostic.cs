/*
 * Checks whether a named Windows service is running and offers start or restart actions that match
 * what it found. Evaluate asks ServiceController for the status, stores the allowed actions in
 * Actions, and returns Passed only when the service is running; Actions stays empty until Evaluate
 * has run once. Act and Fix drive the service through ServiceController and wait up to a
 * configured timeout for each transition. Every step is logged with a UTC stamp into one
 * StringBuilder, which becomes the result message, and pass or fail is decided by comparing the
 * status strings.
 */
using System;
using System.Configuration;
using System.ServiceProcess;
using System.Text;
using PellaRen.Diagnostics.Framework.Tools;

namespace PellaRen.Diagnostics.Framework.Generic
{
    public class ServiceDiagnostic : IDiagnostic
    {
        private const string RUNNING = "Running";
        private const string NOT_RUNNING = "Not Running";
        private const string NOT_DETECTED = "Not Detected";
        private const string START = "Start";
        private const string RESTART = "Restart";
        private readonly string _serviceName;

        public string Name { get; }
        /// <summary>
        /// Evaluate replaces this with one of the three arrays below, so it reflects the status
        /// found by the most recent evaluation.
        /// </summary>
        public string[] Actions { get; private set; } = { };

        private readonly string[] ACTIONS_RUNNING = { RESTART };
        private readonly string[] ACTIONS_NOT_RUNNING = { START };
        private readonly string[] ACTIONS_NOT_DETECTED = { };
        /// <summary>
        /// In milliseconds: 10000 waits up to 10 seconds for each start or stop.
        /// </summary>
        private const int _serviceStartTimeoutDefault = 10000;
        private readonly int _serviceStartTimeout = _serviceStartTimeoutDefault;

        public ServiceDiagnostic(string diagnosticName, string serviceName)
        {
            // TryParse writes 0 when the serviceTimeout setting is absent or not an integer, so
            // the default is restored. For example, "30000" gives 30 seconds and "abc" gives
            // 10000.
            if (!int.TryParse(ConfigurationManager.AppSettings["serviceTimeout"], out _serviceStartTimeout))
            {
                 _serviceStartTimeout = _serviceStartTimeoutDefault;
            }

            _serviceName = serviceName;
            Name = diagnosticName;
        }

        /// <summary>
        /// Act does not check Actions, so Start or Restart can be requested whatever the last
        /// evaluation found. Exceptions, including a wait that times out, become a Failed result
        /// through FromException.
        /// </summary>
        public DiagnosticResult Act(string action)
        {
            var message = new StringBuilder();
            message.AppendLine($"{DateTime.UtcNow}: Starting Action: {action}");

            try
            {
                switch (action)
                {
                    case RESTART:
                        var restartStatus = RestartService(_serviceName, message);
                        return new DiagnosticResult(Name, restartStatus == RUNNING, restartStatus, message.ToString());

                    case START:
                        var startStatus = StartService(_serviceName, message);
                        return new DiagnosticResult(Name, startStatus == RUNNING, startStatus, message.ToString());

                    default:
                        return new DiagnosticResult(Name, false, $"Action Not Supported ({action})", $"Action Not Supported ({action})");
                }
            }
            catch (Exception e)
            {
                return DiagnosticResult.FromException(Name, message, e);
            }
        }

        public DiagnosticResult Evaluate()
        {
            var message = new StringBuilder();

            try
            {
                return Evaluate(message);
            }
            catch (Exception e)
            {
                return DiagnosticResult.FromException(Name, message, e); ;
            }
        }

        /// <summary>
        /// Evaluate and Fix both use this, so Fix can append its evaluation to the log of its start
        /// attempt.
        /// </summary>
        private DiagnosticResult Evaluate(StringBuilder message)
        {
            message.AppendLine($"{DateTime.UtcNow}: started {Name}");

            var status = GetServiceStatus(_serviceName);

            switch (status)
            {
                case RUNNING:
                    Actions = ACTIONS_RUNNING;
                    break;
                case NOT_RUNNING:
                    Actions = ACTIONS_NOT_RUNNING;
                    break;
                default:
                    Actions = ACTIONS_NOT_DETECTED;
                    break;
            }

            message.AppendLine($"{DateTime.UtcNow}: Service Status: {status}");

            return new DiagnosticResult(Name, status == RUNNING, status, message.ToString());
        }

        /// <summary>
        /// Unlike Act and Evaluate, Fix has no catch, so an exception from starting the service
        /// reaches the caller. The returned status comes from a fresh evaluation, not from
        /// StartService.
        /// </summary>
        public DiagnosticResult Fix()
        {
            var message = new StringBuilder();

            StartService(_serviceName, message);

            return Evaluate(message);
        }

        private string StartService(string serviceName, StringBuilder message)
        {
            using (var serviceController = new ServiceController(serviceName))
            {
                message.AppendLine($"{DateTime.UtcNow}: Attepmting to start {serviceName}");
                serviceController.Start();

                // Integer division: a 2500 ms timeout is logged as 2 seconds.
                message.AppendLine($"{DateTime.UtcNow}: Waiting for service to start ({_serviceStartTimeout / 1000} seconds)");
                serviceController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 0, 0, _serviceStartTimeout));

                // Refresh re-queries the service, so the status check that follows sees its state
                // after the wait.
                serviceController.Refresh();

                var status = serviceController.Status == ServiceControllerStatus.Running ? RUNNING : NOT_RUNNING;
                message.AppendLine($"{DateTime.UtcNow}: Service status: {status}");

                return status;
            }
        }

        private string RestartService(string serviceName, StringBuilder message)
        {
            using (var serviceController = new ServiceController(serviceName))
            {
                message.AppendLine($"{DateTime.UtcNow}: Attepmting to start {serviceName}");
                // Stop, then wait for Stopped before calling Start; each wait uses the full
                // timeout, so a restart can take up to twice that long.
                serviceController.Stop();

                message.AppendLine($"{DateTime.UtcNow}: Waiting for service to stop ({_serviceStartTimeout / 1000} seconds)");
                serviceController.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 0, 0, _serviceStartTimeout));

                serviceController.Start();
                message.AppendLine($"{DateTime.UtcNow}: Waiting for service to start ({_serviceStartTimeout / 1000} seconds)");
                serviceController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 0, 0, _serviceStartTimeout));


                serviceController.Refresh();

                var status = serviceController.Status == ServiceControllerStatus.Running ? RUNNING : NOT_RUNNING;
                message.AppendLine($"{DateTime.UtcNow}: Service status: {status}");

                return status;
            }
        }

        /// <summary>
        /// Returns one of the three status strings; any state other than Running, including
        /// stopping or paused, counts as Not Running.
        /// </summary>
        private string GetServiceStatus(string serviceName)
        {
            try
            {
                using (var serviceController = new ServiceController(serviceName))
                {
                    return serviceController.Status == ServiceControllerStatus.Running ? RUNNING : NOT_RUNNING;
                }
            }
            catch (InvalidOperationException)
            {
                // This is an expected exception if we have a service that has not been installed.
                // Now we need to check to see if we need to throw it, or mark it as such.
                try
                {
                    // When the controller throws InvalidOperationException, the installed services
                    // are listed. This separates an absent service, reported as Not Detected, from
                    // one that exists but could not be read, for which the original exception is
                    // rethrown.
                    var deviceControllers = ServiceController.GetServices();
                    foreach (var controller in deviceControllers)
                    {
                        // The match is an exact, case-sensitive comparison on the service name.
                        if (controller.ServiceName.Equals(serviceName))
                        {
                            throw;
                        }
                    }

                    return NOT_DETECTED;
                }
                catch
                {
                    throw;
                }
            }
        }
    }
}
