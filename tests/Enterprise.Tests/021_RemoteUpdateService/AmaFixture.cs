using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using AssetManagementServer;
using Microsoft.Win32;
using PellaRen.AssetManagement.Client;

namespace Enterprise.Tests.RemoteUpdate
{
    /// <summary>
    /// The asset-management stand-in on a free loopback port, the client settings pointing at it,
    /// and a device activated against it. The registration values found in the (Mono) registry
    /// before are put back afterwards.
    /// </summary>
    public sealed class AmaFixture : IDisposable
    {
        private const string RegistrationKey = @"SOFTWARE\Pellaren\Atlas\DMP\Registration";
        public const string ActivationKey = "TEST-ACTIVATION-KEY";

        private readonly Dictionary<string, object> _savedRegistration;

        public AmaFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "rus-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Server = new AmaStandIn($"http://127.0.0.1:{port}/", Path.Combine(Root, "ama"), new[] { ActivationKey });
            Server.Start();
            ActivationUrl = new Uri(Server.Prefix + "activation/");

            var configFile = Path.Combine(Root, "ama.config");
            File.WriteAllText(configFile,
                "<configuration><configSections><section name=\"assetManagementSettings\" type=\"PellaRen.AssetManagement.Client.AssetManagementConfigurationSection, PellaRen.AssetManagement.Client\" /></configSections>" +
                $"<assetManagementSettings baseUrl=\"{Server.Prefix}\" activationUrl=\"{ActivationUrl}\" queue.type=\"None\" /></configuration>");
            AssetManagementSettings.Reset();
            AssetManagementSettings.CustomConfigFile = configFile;

            _savedRegistration = ReadRegistration();
            AssetManagementClient.Activate(ActivationUrl, ActivationKey, 10000, true, null);
        }

        public string Root { get; }

        public AmaStandIn Server { get; }

        public Uri ActivationUrl { get; }

        private static Dictionary<string, object> ReadRegistration()
        {
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = hklm.OpenSubKey(RegistrationKey))
            {
                if (key == null)
                {
                    return null;
                }
                var values = new Dictionary<string, object>();
                foreach (var name in key.GetValueNames())
                {
                    values[name] = key.GetValue(name);
                }
                return values;
            }
        }

        public void Dispose()
        {
            Server.Dispose();
            AssetManagementSettings.Reset();
            AssetManagementSettings.CustomConfigFile = null;

            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                hklm.DeleteSubKeyTree(RegistrationKey, false);
                if (_savedRegistration != null)
                {
                    using (var key = hklm.CreateSubKey(RegistrationKey))
                    {
                        foreach (var value in _savedRegistration)
                        {
                            key.SetValue(value.Key, value.Value);
                        }
                    }
                }
            }

            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
