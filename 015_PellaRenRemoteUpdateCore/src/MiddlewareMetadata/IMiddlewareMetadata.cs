using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace PellaRen.RemoteUpdateCore.MiddlewareMetadata
{
    /// <summary>
    /// What the service knows about one installed middleware: where its config, logs, PAL files
    /// and extra files are, and how it is started and stopped.
    /// </summary>
    public interface IMiddlewareMetadata
    {
        Guid Identifier { get; }

        string FriendlyName { get; }

        string ConfigFilePath { get; }

        IReadOnlyList<IMiddlewareConfigFile> ConfigFiles { get; }

        bool SupportsPal { get; }

        string PalProfileLocation { get; }

        string PalFilter { get; }

        string PalDeviceConfigLocation { get; }

        IReadOnlyList<string> EventLogSourceNames { get; }

        IReadOnlyList<LogDirectoryInfo> LogDirectories { get; }

        IReadOnlyList<string> ExtraFiles { get; }

        IReadOnlyList<Middleware> ExtraMiddlewareComponents { get; }

        bool Start(ILogger logger);

        bool Stop(ILogger logger);

        /// <summary>
        /// A fresh instance that reads the installation again.
        /// </summary>
        IMiddlewareMetadata CreateNew();
    }
}
