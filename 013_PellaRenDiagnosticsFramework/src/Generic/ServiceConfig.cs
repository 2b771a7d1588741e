/*
 * Reports a Windows service's configuration file as a diagnostic. Evaluate finds the file path
 * through the service's registry entry and copies the whole file text into the result message. Any
 * failure becomes a Failed result through the catch, which keeps the log written so far. No
 * actions are offered, and Act answers every request with a Failed result.
 */
using System;
using System.IO;
using System.Text;
using PellaRen.Diagnostics.Framework.Tools;

namespace PellaRen.Diagnostics.Framework.Generic
{
    public class ServiceConfig : IDiagnostic
    {
        private readonly string _serviceName;

        public ServiceConfig(string diagnosticName, string serviceName)
        {
            Name = diagnosticName;
            _serviceName = serviceName;
        }

        public string Name { get; }

        public string[] Actions => new string[] { };

        public DiagnosticResult Act(string action)
        {
            return new DiagnosticResult(Name, false, $"Action Not Supported ({action})", $"Action Not Supported ({action})");
        }

        public DiagnosticResult Evaluate()
        {
            var message = new StringBuilder();

            try
            {
                message.AppendLine($"{DateTime.UtcNow}: {Name} started");

                var serviceConfig = GetServiceConfig(_serviceName, message);

                message.AppendLine($"{DateTime.UtcNow}: Service Configuration read successfully:");
                message.AppendLine(serviceConfig);

                return new DiagnosticResult(this.Name, true, "Success", message.ToString());
            }
            catch (Exception e)
            {
                return DiagnosticResult.FromException(Name, message, e);
            }
        }

        private string GetServiceConfig(string serviceName, StringBuilder message)
        {
            // A missing config file yields null here, which makes ReadAllText throw and sends
            // Evaluate into its catch with the not-found line already logged.
            var configFile = ConfigFileTools.GetConfigFilePathForService(serviceName, message);

            return File.ReadAllText(configFile);
        }
    }
}
