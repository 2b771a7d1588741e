/*
 * Describes the Kirby Windows service to the update core the same way the FCC metadata does: a
 * fixed identifier, service and event log source names, default executable and log locations, and
 * the config files to manage. It also turns PAL handling on and supplies the PAL default paths
 * along with the app-setting keys paired with them. It does not override GetLogDirectories, so the
 * inherited behaviour applies, driven by the logDir key, DefaultLogDirectory and
 * DefaultLogFileName.
 */
using PellaRen.RemoteUpdateCore.Commands;
using System;
using System.Collections.Generic;

namespace PellaRen.RemoteUpdateCore.MiddlewareMetadata
{
    public class KirbyMetadata : AServiceBasedMiddleware
    {
        // Constructors
        public KirbyMetadata(Common.Services.IServiceInfo serviceInfo)
            : base(serviceInfo)
        { }

        // Properties
        public override Guid Identifier
        {
            get
            {
                return CommandParser.Kirby;
            }
        }
        public override string FriendlyName
        {
            get
            {
                return "KirbyService";
            }
        }
        public override string DefaultServiceExePath
        {
            get
            {
                return @"%PROGRAMFILES(X86)%\PellaRen\Kirby\KirbyService.exe";
            }
        }
        public override IReadOnlyList<string> ServiceNames
        {
            get
            {
                return new[]
                {
                    "KirbySvc"
                };
            }
        }
        public override IReadOnlyList<string> DefaultEventLogSourceNames
        {
            get
            {
                return new[]
                {
                    "KirbySvc"
                };
            }
        }
        public override string DefaultLogDirectory
        {
            get
            {
                return @"%PROGRAMDATA%\PellaRen\Kirby\Logs";
            }
        }
        public override string LogDirectoryAppSettingKey
        {
            get
            {
                return "logDir";
            }
        }
        public override string DefaultLogFileName
        {
            get
            {
                return "Kirby-";
            }
        }

        /// <summary>
        /// The PAL values come in two pairs: DefaultPalProfilePath goes with
        /// PalDirectoryAppSettingKey, and PalDefaultDeviceConfigPath goes with
        /// PalDeviceConfigLocationAppSettingKey. The first default is a file path, even though its
        /// key name ends in Location.
        /// </summary>
        public override string DefaultPalProfilePath
        {
            get
            {
                return @"%PROGRAMDATA%\PellaRen\Kirby\pal\profile.dat";
            }
        }
        public override string PalDirectoryAppSettingKey
        {
            get
            {
                return "pal.deviceProfileLocation";
            }
        }
        public override bool SupportsPal { get { return true; } }
        public override string PalDefaultDeviceConfigPath
        {
            get
            {
                return @"%PROGRAMDATA%\PellaRen\Kirby\device";
            }
        }
        public override string PalDeviceConfigLocationAppSettingKey
        {
            get
            {
                return "pal.deviceConfigLocation";
            }
        }

        /// <summary>
        /// Four files are listed. Only the executable's config is primary and AmaCapable, and only
        /// it names app-setting keys to persist. binmap.xml and binmap.dat are two separate
        /// entries.
        /// </summary>
        public override IReadOnlyList<IMiddlewareConfigFile> ConfigFiles { get; } = new MiddlewareConfigFile[]
        {
            new MiddlewareConfigFile("KirbyService.exe.config")
            {
                IsPrimary = true,
                AmaCapable = true,
                PersistAppSettings = new []
                {
                    "pos.StoreID",
                    "pos.TerminalID",
                    "pos.DualLane",
                    "poi.enableUsb",
                    "bluetoothDriverType",
                    "pos.SecurityProtocolType",
                    "ProxyPort"
                }
            },
            new MiddlewareConfigFile("ama.config"),
            new MiddlewareConfigFile("binmap.xml"),
            new MiddlewareConfigFile("binmap.dat")
        };

        // Methods
        public override IMiddlewareMetadata CreateNew()
        {
            // Passes only the service info, since the class holds no other state.
            return new KirbyMetadata(
                this.ServiceInfo);
        }
    }
}
