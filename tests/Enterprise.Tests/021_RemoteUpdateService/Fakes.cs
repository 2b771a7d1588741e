using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Microsoft.Extensions.Logging;
using PellaRen.Common.Logging.EventLog;
using PellaRen.Common.PersistedData;
using PellaRen.Common.Services;
using PellaRen.RemoteUpdateCore;
using PellaRen.RemoteUpdateCore.MiddlewareMetadata;
using PellaRen.Windows.Services;

namespace Enterprise.Tests.RemoteUpdate
{
    /// <summary>Installed services by name; config files are read as the Windows one does.</summary>
    internal sealed class FakeServiceInfo : IServiceInfo
    {
        public Dictionary<string, string> ServicePaths { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string GetServicePath(string serviceName, string defaultPath = "")
            => ServicePaths.TryGetValue(serviceName, out var path) ? path : defaultPath;

        public KeyValueConfigurationCollection GetConfigSettings(string configPath) => new WindowsServiceInfo().GetConfigSettings(configPath);

        public bool ExistsService(ILogger logger, string name) => ServicePaths.ContainsKey(name);

        public void StartService(ILogger logger, string name, IReadOnlyList<string> arguments = null) { }

        public void StopService(ILogger logger, string name) { }

        public bool ExistsExecutable(ILogger logger, string filePath) => false;

        public void StartExecutable(ILogger logger, string filePath, string arguments = null) { }

        public void StopExecutable(ILogger logger, string filePath) { }
    }

    internal sealed class MemoryPersistedData : IHierarchicalPersistedData
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public string Path => "memory";

        public T GetValue<T>(string key) => _values.TryGetValue(key, out var value) ? (T)value : default(T);

        public void SetValue<T>(string key, T value) => _values[key] = value;

        public string GetValueAsString(string key) => _values.TryGetValue(key, out var value) ? value?.ToString() ?? string.Empty : string.Empty;

        public IEnumerable<KeyValuePair<string, string>> GetValuesAsStrings() => _values.Select(v => new KeyValuePair<string, string>(v.Key, v.Value?.ToString()));

        public IEnumerable<KeyValuePair<string, object>> GetValues() => _values;

        public IEnumerable<IHierarchicalPersistedData> GetChildren() => Enumerable.Empty<IHierarchicalPersistedData>();

        public string ExportAsJson() => "{}";
    }

    internal sealed class MemoryPersistedDataFactory : IPersistedDataFactory<PersistedDataTypes>
    {
        private readonly Dictionary<PersistedDataTypes, MemoryPersistedData> _stores = new Dictionary<PersistedDataTypes, MemoryPersistedData>();

        public IHierarchicalPersistedData GetPersistedDataStore(PersistedDataTypes key)
        {
            if (!_stores.TryGetValue(key, out var store))
            {
                _stores[key] = store = new MemoryPersistedData();
            }
            return store;
        }
    }

    internal sealed class NoEventLog : IEventLogHandler
    {
        public IEnumerable<EventLogWrapper> GetEventLogEntries(string logName, DateTime startDateLocal, DateTime endDateLocal, IReadOnlyList<string> sourceNames)
            => Enumerable.Empty<EventLogWrapper>();
    }

    /// <summary>A middleware whose config files live in one folder; Start and Stop are recorded.</summary>
    internal sealed class FakeMiddleware : IMiddlewareMetadata
    {
        public List<string> Calls { get; } = new List<string>();

        public Guid Identifier => Guid.Empty;

        public string FriendlyName => "Fake";

        public string ConfigFilePath { get; set; }

        public IReadOnlyList<IMiddlewareConfigFile> ConfigFiles { get; set; }

        public bool SupportsPal => false;

        public string PalProfileLocation => null;

        public string PalFilter => null;

        public string PalDeviceConfigLocation => null;

        public IReadOnlyList<string> EventLogSourceNames => new string[0];

        public IReadOnlyList<LogDirectoryInfo> LogDirectories => new LogDirectoryInfo[0];

        public IReadOnlyList<string> ExtraFiles => new string[0];

        public IReadOnlyList<Middleware> ExtraMiddlewareComponents => new Middleware[0];

        public bool Start(ILogger logger)
        {
            Calls.Add("start");
            return true;
        }

        public bool Stop(ILogger logger)
        {
            Calls.Add("stop");
            return true;
        }

        public IMiddlewareMetadata CreateNew() => this;
    }
}
