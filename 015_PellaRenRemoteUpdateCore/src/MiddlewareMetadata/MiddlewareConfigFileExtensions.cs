/*
 * Adapts a middleware config file description and a ConfigUpdateData into the IFileInfo that
 * ConfigFileUpdates.CA works with. The per-file flags and persist lists come from the config file,
 * while the update rule, URLs and default content come from the data. A null for either argument
 * throws ArgumentNullException before anything is built.
 */
using ConfigFileUpdates.CA;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PellaRen.RemoteUpdateCore.MiddlewareMetadata
{
    public static class MiddlewareConfigFileExtensions
    {
        public static IFileInfo AsFileInfo(this IMiddlewareConfigFile configFile, ConfigUpdateData data)
        {
            if (configFile == null)
            {
                throw new ArgumentNullException(nameof(configFile));
            }

            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // Assignments copy references, so the lists are shared with their sources rather than
            // duplicated.
            return new MiddlewareConfigFileInfo()
            {
                FileName = configFile.Name,
                IsPrimary = configFile.IsPrimary,
                AmaCapable = configFile.AmaCapable,
                PersistAppSettings = configFile.PersistAppSettings,
                PersistXPaths = configFile.PersistXPaths,
                UpdateRule = data.UpdateRule,
                AmaBaseUrl = data.AmaBaseUrl,
                AmaProxyUrl = data.AmaProxyUrl,
                DefaultContent = data.DefaultContent,
                AmaActivationUrl = data.AmaActivationUrl
            };
        }

        private sealed class MiddlewareConfigFileInfo : IFileInfo
        {
            public string FileName { get; set; }
            public bool IsPrimary { get; set; }
            public ConfigUpdateRule UpdateRule { get; set; }
            public IReadOnlyList<string> PersistXPaths { get; set; }
            public IReadOnlyList<string> PersistAppSettings { get; set; }
            public bool AmaCapable { get; set; }
            public string AmaBaseUrl { get; set; }
            public string AmaProxyUrl { get; set; }
            public IReadOnlyList<byte> DefaultContent { get; set; }
            public string AmaActivationUrl { get; set; }

            /// <summary>
            /// Returns false with null content when there is no default. Otherwise ToArray makes a
            /// new array on each call, so changes made by the caller do not reach DefaultContent.
            /// Empty default content still returns true, with a zero-length array.
            /// </summary>
            public bool TryGetDefaultContent([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out byte[] content)
            {
                if (DefaultContent is null)
                {
                    content = null;
                    return false;
                }

                content = DefaultContent.ToArray();
                return true;
            }
        }
    }
}
