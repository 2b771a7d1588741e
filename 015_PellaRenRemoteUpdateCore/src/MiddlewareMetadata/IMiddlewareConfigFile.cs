using System.Collections.Generic;

namespace PellaRen.RemoteUpdateCore.MiddlewareMetadata
{
    /// <summary>
    /// One config file of a middleware and the settings to keep when it is updated.
    /// </summary>
    public interface IMiddlewareConfigFile
    {
        string Name { get; }

        bool IsPrimary { get; }

        bool AmaCapable { get; }

        IReadOnlyList<string> PersistAppSettings { get; }

        IReadOnlyList<string> PersistXPaths { get; }
    }
}
