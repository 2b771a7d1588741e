/*
 * Locates a Windows service's .config file from the ImagePath value under its registry key, and
 * can open that file as a Configuration object.
 */
using System;
using System.Configuration;
using System.IO;
using System.Text;

namespace PellaRen.Diagnostics.Framework.Tools
{
    public static class ConfigFileTools
    {
        public static string GetConfigFilePathForService(string serviceName, StringBuilder message)
        {
            var serviceRegistryKey = $@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\services\{serviceName}";
            var serviceRegistryValue = "ImagePath";
            var path = RegistryTools.GetValue(serviceRegistryKey, serviceRegistryValue, message);

            // The config file is expected beside the executable: an ImagePath ending in App.exe
            // becomes App.exe.config.
            path = $"{path}.config";

            if (!File.Exists(path))
            {
                message.AppendLine($"{DateTime.UtcNow}: File does not exist [{path}]");
                return null;
            }

            return path;
        }

        public static Configuration GetServiceConfigFile(string serviceName, StringBuilder message)
        {
            var path = GetConfigFilePathForService(serviceName, message);

            if (path == null)
                return null;

            // Maps the service's file as the exe configuration, so its sections can be read from
            // this process.
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap
            {
                ExeConfigFilename = path
            };
            return ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
        }
    }
}
