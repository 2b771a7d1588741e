namespace RbaLib.Upp
{
    using System;
    using RbaLib.Upp.Enums;

    /// <summary>
    /// Provides individual option support member properties based off of a UPP firmware version number.
    /// </summary>
    internal class UppCompatibilityChecker
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UppCompatibilityChecker"/> class.
        /// </summary>
        public UppCompatibilityChecker()
            :
            this(new Version(0, 0))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UppCompatibilityChecker"/> class.
        /// </summary>
        /// <param name="uppVersion">The device version as a Version object.</param>
        public UppCompatibilityChecker(Version uppVersion)
        {
            // The default constructor passes 0.0, which leaves every feature flag false and the
            // DCC step at ReadApplicationData.
            this.UpdateVersion(uppVersion);
        }

        /// <summary>
        /// Gets the kernel id returned by GetAgency.
        /// </summary>
        public int KernelId { get; private set; }

        /// <summary>
        /// Gets the version of the UPP firmware.
        /// </summary>
        public Version DeviceVersion { get; private set; } = new Version(0, 0);

        /// <summary>
        /// Gets the semantic version. Language release versions for UPP specs 6.0 and above are the minor version divided by ten.
        /// Language release versions under 6.0 remain unchanged.
        /// </summary>
        public Version SemanticVersion { get; private set; } = new Version(0, 0);

        /// <summary>
        /// Gets a value indicating whether the supports dcc emv tags message is supported or not.
        /// </summary>
        public bool CanGetTagDataMessage { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the support barcode reader messages is supported or not.
        /// </summary>
        public bool SupportsBarcodeReaderMessages { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the support set dcc emv tags is supported or not.
        /// </summary>
        public bool SupportsSetDccEmvTags { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the quick chip supports suspend step V is supported or not.
        /// </summary>
        public bool QuickChipSupportsSuspendStepV { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the dcc suspend step.
        /// </summary>
        public UppEmvTransactionStep DccSuspendStep { get; private set; } = UppEmvTransactionStep.ReadApplicationData;

        /// <summary>
        /// Gets a value indicating whether the emv manual language reset is supported or not.
        /// </summary>
        public bool EmvManualLanguageReset { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the contactless supported payment types message is supported or not.
        /// </summary>
        public bool SupportsContactlessSupportedPaymentTypes { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the ESSP id message is supported or not.
        /// </summary>
        public bool SupportsEsspId { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the UPP Utf8 encoding is supported or not.
        /// </summary>
        public bool SupportsUtf8Encoding { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the application effective date is supported or not.
        /// </summary>
        public bool SupportsApplicationEffectiveDate { get; private set; }

        /// <summary>
        /// Updates the version.
        /// </summary>
        /// <param name="deviceVersion">The device version as a Version object.</param>
        public void UpdateVersion(Version deviceVersion)
        {
            if (deviceVersion == null)
            {
                throw new ArgumentNullException(nameof(deviceVersion));
            }

            // SemanticVersion must be derived before the checks below, because all of them compare
            // against it and not against the raw firmware version.
            this.DeviceVersion = deviceVersion;
            this.SemanticVersion = GetSemanticVersion(deviceVersion);
            this.KernelId = GetKernelId(deviceVersion);

            // Device have dcc emv tags support
            this.CanGetTagDataMessage = IsCompatible(this.SemanticVersion, new Version(5, 8, 4));

            // Device have set dcc emv tags support
            if (this.SemanticVersion.Major == 5 && this.CanGetTagDataMessage)
            {
                // Major-5 semantic versions that can get tag data turn on set-tags with suspend at
                // application selection.
                this.SupportsSetDccEmvTags = true;
                this.DccSuspendStep = UppEmvTransactionStep.SetTagsApplicationSelection;
            }
            else if (IsCompatible(this.SemanticVersion, new Version(6, 8, 0)))
            {
                // If neither branch matches, the two DCC values keep whatever an earlier
                // UpdateVersion set; they are never reset to false or the default.
                this.SupportsSetDccEmvTags = true;
                this.DccSuspendStep = UppEmvTransactionStep.ReadApplicationData;
            }

            // Check for barcode reader support
            this.SupportsBarcodeReaderMessages = IsCompatible(this.SemanticVersion, new Version(6, 4, 0));

            // Check for QuickChip suspend step V support
            this.QuickChipSupportsSuspendStepV = IsCompatible(this.SemanticVersion, new Version(6, 0, 0));

            // Check for EMV Manual Language Selection support
            this.EmvManualLanguageReset = IsCompatible(this.SemanticVersion, new Version(7, 8, 6));

            // Check for Contactless Supported Payment Types support
            this.SupportsContactlessSupportedPaymentTypes = IsCompatible(this.SemanticVersion, new Version(7, 8, 1));

            // Check for ESSP ID support
            this.SupportsEsspId = IsCompatible(this.SemanticVersion, new Version(7, 8, 15));

            // Check for Utf8 encoding support
            this.SupportsUtf8Encoding = IsCompatible(this.SemanticVersion, new Version(7, 8, 0));

            // Check for application effective date support
            this.SupportsApplicationEffectiveDate = IsCompatible(this.SemanticVersion, new Version(7, 8, 34));
        }

        /// <summary>
        /// Checks to see if the current version is compatible with what is required.
        /// Versions have 3 segments: Major, Minor, and Build. Note: it is not a requirement that the
        /// build is defined in the versions.
        /// </summary>
        /// <param name="currentVer">
        /// The current version of the UPP device.
        /// </param>
        /// <param name="requiredVer">
        /// The required version for compatibility.
        /// </param>
        /// <returns>A true or false value indicating compatibility or lack thereof</returns>
        private static bool IsCompatible(Version currentVer, Version requiredVer)
        {
            // A part missing from a Version reads as -1, so a current version without a build
            // fails a required build of 0 or more. For example, 7.8 is treated as below 7.8.0.
            if (currentVer.Major > requiredVer.Major || (currentVer.Major == requiredVer.Major
                && (currentVer.Minor > requiredVer.Minor || (currentVer.Minor == requiredVer.Minor
                && currentVer.Build >= requiredVer.Build))))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the semantic version, for versions compatible with this class (EMV Semantic versioning).
        /// If the version is lower then 6.0 then the device software is still implementing Visa's EMV revision
        /// and should be sent as if the minor version if the current behavior.
        /// </summary>
        /// <param name="deviceVersion">The device version reported from getagency.</param>
        /// <returns>The UPP semantic version.</returns>
        private static Version GetSemanticVersion(Version deviceVersion)
        {
            // Pre EMV release
            if (deviceVersion.Major < 6)
            {
                // Versions below 6 pass through unchanged; 5.84 keeps minor 84 and is not divided.
                return deviceVersion;
            }

            // Some 6.0 EMV revisions have firmware version 6.89
            if (deviceVersion.Major == 6 && deviceVersion.Minor == 89)
            {
                // 6.89 is returned unchanged as well, so its minor of 89 puts it above every 6.x
                // requirement.
                return deviceVersion;
            }

            // Integer division drops the last digit of the minor, and that digit is the kernel id.
            // For example, raw 7.82.15 becomes semantic 7.8.15 with kernel id 2.
            int semanticMinorVersion = deviceVersion.Minor / 10;

            // Revision is dropped, and a missing build (-1) stays missing.
            return deviceVersion.Build < 0
                ? new Version(deviceVersion.Major, semanticMinorVersion)
                : new Version(deviceVersion.Major, semanticMinorVersion, deviceVersion.Build);
        }

        /// <summary>
        /// Gets the kernel id relative to the firmware version.
        /// </summary>
        /// <param name="deviceVersion">The device version.</param>
        /// <returns>
        /// Returns Zero, 1, or 2 meaning the Kernel Id.
        /// </returns>
        private static int GetKernelId(Version deviceVersion)
        {
            // Pre-EMV
            if (deviceVersion.Major < 6)
            {
                // Versions below 6 always have kernel id 0.
                return 0;
            }

            // Version 6.89 gives kernel id 9 here, even though its semantic version keeps minor
            // 89.
            return deviceVersion.Minor % 10;
        }
    }
}
