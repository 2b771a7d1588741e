/*
 * Builds the rules that move an installation's settings into an `assetManagementSettings` section
 * stored in `ama.config`. First it registers the new section and the removal of `dmpSettings`.
 * Next it may copy values from an existing `dmp.config`, read through
 * `GetSettingsFromCurrentConfig`. Last, it rebuilds the base and activation URLs from a
 * caller-supplied activation URL that `IsUri` accepts. The caller's URL block runs after the
 * migration block, so its values replace any migrated `baseUrl` and `activationUrl` in
 * `XPath_Insert`.
 */
using FccDmpClient.Config;
using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace ConfigFileUpdates.CA
{
    internal static class AmaConfigUpdateRules
    {
        /// <param name="updateRule">Allows configuring how to combine settings from DMP with settings passed in as specific strings.</param>
        /// <param name="amaProxyUrl">String for inserting a value into an attribute named "proxyUrl"</param>
        internal static void AddAmaUpgradeRules(IConfigUpdateRules rules, ConfigUpdateRule updateRule, string setupDirectory, string installDirectory, string amaActivationUrl, string overrideAmaBaseUrl, string amaProxyUrl, Action<string>? log = null)
        {
            rules.ConfigSections_Insert.Add("assetManagementSettings", Tuple.Create("MachineToApplication", "PellaRen.AssetManagement.Client.AssetManagementConfigurationSection,PellaRen.AssetManagement.Client", "ama.config"));
            rules.ConfigSections_Remove.Add("dmpSettings");
            rules.ForcedConfigSources.Add("assetManagementSettings", "ama.config");

            // Optional either/or migration path: DMP to AMA
            var oldDmpInPlaceCfg = Path.Combine(setupDirectory, "dmp.config");
            var oldDmpInstalledCfg = Path.Combine(installDirectory, "dmp.config");
            var amaInPlaceCfg = Path.Combine(setupDirectory, "ama.config");
            var amaInstalledCfg = Path.Combine(installDirectory, "ama.config");
            DmpConfigSettings newAmaSettings = null;
            // The in-place `dmp.config` is used only when there is no in-place `ama.config`. If
            // `PreferInPlace` is set, neither the installed `ama.config` nor the installed
            // `dmp.config` may exist either; without that flag the installed files do not block
            // this branch.
            if (
                File.Exists(oldDmpInPlaceCfg)
                && !File.Exists(amaInPlaceCfg)
                && (
                    (!File.Exists(amaInstalledCfg) || !updateRule.HasFlag(ConfigUpdateRule.PreferInPlace))
                    && (!File.Exists(oldDmpInstalledCfg) || !updateRule.HasFlag(ConfigUpdateRule.PreferInPlace))
                )
            )
            {
                newAmaSettings = GetSettingsFromCurrentConfig(oldDmpInPlaceCfg);
            }
            else if (File.Exists(oldDmpInstalledCfg) && !File.Exists(amaInPlaceCfg) && !File.Exists(amaInstalledCfg))
            {
                newAmaSettings = GetSettingsFromCurrentConfig(oldDmpInstalledCfg);
            }

            if (newAmaSettings != null)
            {
                log?.Invoke($"Found DMP settings. Loading AMA settings...");

                log?.Invoke($"Using AMA activation URL from DMP settings: {newAmaSettings.ActivationUrl}");
                log?.Invoke($"Using AMA base URL from DMP settings: {newAmaSettings.AmaServiceUrl}");
                // Integer division turns hours back into days. `GetRuntimeObject` stores at least
                // 1 day times 24, so 72 hours logs and stores 3.
                log?.Invoke($"Using AMA password lifetime from DMP settings: {newAmaSettings.PasswordLifetimeHours / 24}");

                // Indexer assignment overwrites an existing key where `Add` would throw, so later
                // rules for the same XPath replace earlier ones.
                rules.XPath_Insert["/configuration/assetManagementSettings/@baseUrl"] = newAmaSettings.AmaServiceUrl.ToString();
                rules.XPath_Insert["/configuration/assetManagementSettings/@activationUrl"] = newAmaSettings.ActivationUrl.ToString();
                rules.XPath_Insert["/configuration/assetManagementSettings/@passwordLifetime"] = (newAmaSettings.PasswordLifetimeHours / 24).ToString();
            }

            // Optional AMA activation url provided by caller
            if (IsUri(amaActivationUrl, out var uri))
            {
                log?.Invoke($"Provided AMA activation URL is valid: {amaActivationUrl}. Deriving AMA base URL from it...");

                var baseUriPart = new Uri(uri.GetLeftPart(UriPartial.Authority));
                var baseUrlPath = "AssetManagement/api/v1/";
                if (IsUri(overrideAmaBaseUrl, out var overrideUri))
                {
                    // Only the path of the override is used; its host and scheme are discarded in
                    // favour of those of the activation URL.
                    baseUrlPath = overrideUri.AbsolutePath;
                    log?.Invoke($"Using override for AMA base URL endpoint: {baseUrlPath}");
                }
                else
                {
                    log?.Invoke($"Using default AMA base URL endpoint: {baseUrlPath}. Override base URL is not valid: {overrideAmaBaseUrl}");
                }

                var baseUrl = new Uri(baseUriPart, baseUrlPath);
                // The stored activation URL always gets this fixed path; any path in the caller's
                // `amaActivationUrl` is dropped.
                var activationUrl = new Uri(baseUriPart, "AuthorizationServer/auth/activationkeys/");

                log?.Invoke($"Created AMA base URL: {baseUrl}");
                log?.Invoke($"Created AMA activation URL: {activationUrl}");

                rules.XPath_Insert["/configuration/assetManagementSettings/@baseUrl"] = baseUrl.ToString();
                rules.XPath_Insert["/configuration/assetManagementSettings/@activationUrl"] = activationUrl.ToString();

                // A proxy is written only together with a valid activation URL; an empty proxy
                // adds no rule.
                if (!string.IsNullOrEmpty(amaProxyUrl))
                {
                    rules.XPath_Insert["/configuration/assetManagementSettings/@proxyUrl"] = amaProxyUrl;
                }
            }
            else
            {
                log?.Invoke($"AMA activation URL is not valid: {amaActivationUrl}");
            }
        }

        /// <summary>
        /// Reads the settings from the passed-in "dmp.config" file and return them as a basic data object.
        /// </summary>
        /// <param name="dmpConfigFile">An existing DMP config file.</param>
        internal static DmpConfigSettings GetSettingsFromCurrentConfig(string dmpConfigFile)
        {
            // `DtdProcessing.Ignore` skips any DTD instead of failing on it, as the default
            // setting would.
            XmlReaderSettings settings = new XmlReaderSettings()
            {
                IgnoreComments = false,
                IgnoreProcessingInstructions = false,
                DtdProcessing = DtdProcessing.Ignore
            };

            using (XmlReader reader = XmlReader.Create(dmpConfigFile, settings))
            {
                // ".deserializeSection" expects that the next reader read is the root element's startElement node.
                // We are already inside a reader though, so we need to skip till that startElement node is found.
                while (reader.Read() && reader.NodeType != XmlNodeType.Element) { ; }

                // `ReadSubtree` limits the section deserializer to the root element and its
                // descendants. The returned settings come from `GetRuntimeObject`, with URLs
                // resolved against `baseUrl`.
                return DmpConfigSection.GetSectionFrom(reader.ReadSubtree());
            }
        }

        internal static bool IsUri(string url, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Uri? uri)
        {
            // Null or empty input returns `false` without parsing. Relative strings also fail,
            // because `UriKind.Absolute` is required.
            if (string.IsNullOrEmpty(url))
            {
                uri = null;
                return false;
            }

            return Uri.TryCreate(url, UriKind.Absolute, out uri);
        }
    }
}
