using System.Collections.Generic;
using System.Configuration;
using Microsoft.Extensions.Logging;

namespace PellaRen.Common.Services
{
    /// <summary>
    /// Finds, starts and stops the services and executables of the installed middleware.
    /// </summary>
    public interface IServiceInfo
    {
        string GetServicePath(string serviceName, string defaultPath = "");

        KeyValueConfigurationCollection GetConfigSettings(string configPath);

        bool ExistsService(ILogger logger, string name);

        void StartService(ILogger logger, string name, IReadOnlyList<string> arguments = null);

        void StopService(ILogger logger, string name);

        bool ExistsExecutable(ILogger logger, string filePath);

        void StartExecutable(ILogger logger, string filePath, string arguments = null);

        void StopExecutable(ILogger logger, string filePath);
    }
}
