using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ConfigFileUpdates.CA
{
    /// <summary>
    /// One config file of an installation, with the rules for carrying it forward.
    /// </summary>
    public interface IFileInfo
    {
        /// <summary>
        /// File name relative to the source and target directories.
        /// </summary>
        string FileName { get; }

        /// <summary>
        /// The application's main .config file, whose settings are carried forward.
        /// </summary>
        bool IsPrimary { get; }

        ConfigUpdateRule UpdateRule { get; }

        IReadOnlyList<string> PersistAppSettings { get; }

        IReadOnlyList<string> PersistXPaths { get; }

        bool AmaCapable { get; }

        string AmaActivationUrl { get; }

        string AmaBaseUrl { get; }

        string AmaProxyUrl { get; }

        bool TryGetDefaultContent([NotNullWhen(true)] out byte[] content);
    }
}
