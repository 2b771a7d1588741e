using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ConfigFileUpdates;
using ConfigFileUpdates.CA;
using Xunit;

namespace Enterprise.Tests.ConfigFileUpdates
{
    public sealed class ConfigUpdaterTests : IDisposable
    {
        private readonly string _source = Path.Combine(Path.GetTempPath(), "cfu-src-" + Guid.NewGuid().ToString("N"));
        private readonly string _target = Path.Combine(Path.GetTempPath(), "cfu-dst-" + Guid.NewGuid().ToString("N"));

        private sealed class ConfigFile : IFileInfo
        {
            public string FileName { get; set; } = "app.config";
            public bool IsPrimary { get; set; }
            public ConfigUpdateRule UpdateRule { get; set; }
            public IReadOnlyList<string> PersistAppSettings { get; set; } = new string[0];
            public IReadOnlyList<string> PersistXPaths { get; set; } = new string[0];
            public bool AmaCapable { get; set; }
            public string AmaActivationUrl { get; set; }
            public string AmaBaseUrl { get; set; }
            public string AmaProxyUrl { get; set; }
            public bool TryGetDefaultContent(out byte[] content) { content = null; return false; }
        }

        // Backs up the installed file; every failure is rethrown.
        private sealed class Updater : ConfigUpdater<ConfigFile>
        {
            private readonly Func<string, IReadOnlyConfigUpdateRules> _initialRules;

            public Updater(string source, string target, ConfigFile file, Func<string, IReadOnlyConfigUpdateRules> initialRules)
                : base(source, target, new[] { file })
            {
                _initialRules = initialRules;
            }

            protected override bool ShouldBackup(ConfigFile file, out byte[] content)
            {
                var path = Path.Combine(TargetDirectory, file.FileName);
                content = File.Exists(path) ? File.ReadAllBytes(path) : null;
                return content != null;
            }

            protected override IReadOnlyConfigUpdateRules GetInitialRules(ConfigFile file) => _initialRules(Path.Combine(TargetDirectory, file.FileName));
            protected override bool HandleBackupFailure(ConfigFile file, Exception e, out string path) { path = null; return false; }
            protected override bool HandleCreateDefaultBeforeCalculationFailure(ConfigFile file, FileStatus status, Exception e, out string path) { path = null; return false; }
            protected override bool HandleCreateDefaultAfterCalculationFailure(ConfigFile file, FileStatus status, IReadOnlyConfigUpdateRules calculated, Exception e, out string path) { path = null; return false; }
            protected override bool HandleGetFileStatusFailure(ConfigFile file, Exception e, out FileStatus status) { status = null; return false; }
            protected override bool HandleCalculationFailure(ConfigFile file, FileStatus status, Exception e, out IReadOnlyConfigUpdateRules calculated) { calculated = null; return false; }
            protected override bool HandleApplyUpdateFailure(ConfigFile file, IReadOnlyConfigUpdateRules rules, Exception e, out bool applied) { applied = false; return false; }
        }

        public ConfigUpdaterTests()
        {
            Directory.CreateDirectory(_source);
            Directory.CreateDirectory(_target);
        }

        public void Dispose()
        {
            Directory.Delete(_source, true);
            Directory.Delete(_target, true);
        }

        private static Dictionary<string, string> AppSettings(XElement appSettings) =>
            appSettings.Elements("add").ToDictionary(e => (string)e.Attribute("key"), e => (string)e.Attribute("value"));

        [Fact]
        public void NewPackageConfigKeepsPersistedSettingsAndGetsRulesAndTransform()
        {
            File.WriteAllText(Path.Combine(_target, "app.config"),
                "<configuration><appSettings><add key=\"listenPort\" value=\"9000\" /><add key=\"oldSetting\" value=\"x\" /></appSettings></configuration>");
            File.WriteAllText(Path.Combine(_source, "app.config"),
                "<configuration><appSettings><add key=\"listenPort\" value=\"8080\" /><add key=\"newSetting\" value=\"new\" /><add key=\"dropped\" value=\"d\" /></appSettings></configuration>");
            var transform = Path.Combine(_target, "update.transform");
            File.WriteAllText(transform,
                "<configuration xmlns:xdt=\"http://schemas.microsoft.com/XML-Document-Transform\"><appSettings>" +
                "<add key=\"fromTransform\" value=\"yes\" xdt:Transform=\"Insert\" /></appSettings></configuration>");
            var file = new ConfigFile { IsPrimary = true, UpdateRule = ConfigUpdateRule.Allow, PersistAppSettings = new[] { "listenPort", "dropped" } };

            new Updater(_source, _target, file, path => new ConfigUpdateRules(path, transform) { AppSettings_Insert = { ["added"] = "1" } }).Execute();

            var settings = AppSettings(XDocument.Load(Path.Combine(_target, "app.config")).Root.Element("appSettings"));
            Assert.Equal(new Dictionary<string, string> { ["listenPort"] = "9000", ["newSetting"] = "new", ["fromTransform"] = "yes", ["added"] = "1" }, settings);
            var backup = Directory.GetFiles(_target, "app.config.*.backup").Single();
            Assert.Contains("oldSetting", File.ReadAllText(backup));
        }

        [Fact]
        public void PersistedUrlWithQueryParametersIsKeptAsItWas()
        {
            File.WriteAllText(Path.Combine(_target, "app.config"),
                "<configuration><appSettings><add key=\"gatewayUrl\" value=\"http://127.0.0.1:9443/Freeway/?store=1&amp;lane=2\" /></appSettings></configuration>");
            File.WriteAllText(Path.Combine(_source, "app.config"),
                "<configuration><appSettings><add key=\"gatewayUrl\" value=\"http://127.0.0.1/\" /></appSettings></configuration>");
            var file = new ConfigFile { IsPrimary = true, UpdateRule = ConfigUpdateRule.Allow, PersistAppSettings = new[] { "gatewayUrl" } };

            new Updater(_source, _target, file, path => new ConfigUpdateRules(path, path + ".transform")).Execute();

            var settings = AppSettings(XDocument.Load(Path.Combine(_target, "app.config")).Root.Element("appSettings"));
            Assert.Equal(new Dictionary<string, string> { ["gatewayUrl"] = "http://127.0.0.1:9443/Freeway/?store=1&lane=2" }, settings);
        }

        [Fact]
        public void AmaRulesWriteTheirSectionToItsOwnFileAndKeepOtherConfigSources()
        {
            File.WriteAllText(Path.Combine(_target, "app.config"),
                "<configuration><configSections><section name=\"dmpSettings\" type=\"X, Y\" /></configSections>" +
                "<appSettings configSource=\"settings.config\" /><dmpSettings /></configuration>");
            File.WriteAllText(Path.Combine(_target, "settings.config"), "<appSettings><add key=\"a\" value=\"1\" /></appSettings>");
            var file = new ConfigFile { UpdateRule = ConfigUpdateRule.PreferInPlace, AmaCapable = true, AmaActivationUrl = "http://localhost:8085/anything" };

            new Updater(_source, _target, file, path => null).Execute();

            var config = XDocument.Load(Path.Combine(_target, "app.config")).Root;
            Assert.Equal("settings.config", (string)config.Element("appSettings").Attribute("configSource"));
            Assert.Equal("ama.config", (string)config.Element("assetManagementSettings").Attribute("configSource"));
            var sections = config.Element("configSections").Elements("section").Select(s => (string)s.Attribute("name")).ToArray();
            Assert.Contains("assetManagementSettings", sections);
            Assert.DoesNotContain("dmpSettings", sections);
            Assert.Equal(new Dictionary<string, string> { ["a"] = "1" }, AppSettings(XDocument.Load(Path.Combine(_target, "settings.config")).Root));
            var ama = XDocument.Load(Path.Combine(_target, "ama.config")).Root;
            Assert.Equal("http://localhost:8085/AssetManagement/api/v1/", (string)ama.Attribute("baseUrl"));
            Assert.Equal("http://localhost:8085/AuthorizationServer/auth/activationkeys/", (string)ama.Attribute("activationUrl"));
        }
    }
}
