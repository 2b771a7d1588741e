/*
 * Maps the package engine's device commands onto a UPP device through numbered Ioctl calls on the
 * shared _device. A file write sends a Hashtable of settings, and a successful firmware write
 * tells the engine the device will reboot. Config writes take the device offline once per batch
 * and ask the engine to activate by cycling offline. Verification runs in order:
 * ProcessVerifyConfig collects expected values, ExecuteVerify swaps in the configuration returned
 * by the device, and GetValidationResults turns it into result rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Atlas.PalEngine;
using MsrLib;
using MsrLib.Util;
using MsrLib.Util.DeviceConfigurationElements;
using UppLib;

using System.Text.RegularExpressions;


namespace Atlas.MsrLibPal
{
    class UppPalDeviceAdapter : MsrLibPalDeviceAdapter
    {
        const int IOCTL_UPP_WRITE_FILE = 0x0181000A;
        const int IOCTL_UPP_CYCLE_OFFLINE = 0x01810046;
        const int IOCTL_UPP_WRITE_CONFIG = 0x01810006;
        /// <summary>
        /// Holds the entries collected by ProcessVerifyConfig until ExecuteVerify replaces it with
        /// the device's returned configuration.
        /// </summary>
        private UppLib.UppDeviceConfiguration VerifyDeviceConfiguration;
        /// <summary>
        /// Set by the first WriteConfig after it takes the device offline and cleared by
        /// CycleOffline, so each batch of config writes sends the offline request once.
        /// </summary>
        private bool _laneClosed;

        public UppPalDeviceAdapter(IMsrDeviceInstance device, IPalUiControl uiControl) : base(device, uiControl)
        {
            VerifyDeviceConfiguration = new UppDeviceConfiguration();
        }
        
        public override void CycleOffline()
        {
            _device.Ioctl(IOCTL_UPP_CYCLE_OFFLINE, null);
            // Clearing the flag makes the next WriteConfig take the device offline again.
            _laneClosed = false;
        }

        public override void WriteFile(PalDeviceWriteCommand cmd, PalPackageEngine engine)
        {
            string filename = cmd.Filename.ToUpperInvariant();
            // The name is already upper-cased, so "app.ogz" becomes "APP.OGZ" and passes only when
            // IsFirmware is true.
            if (filename.EndsWith(".OGZ") != cmd.IsFirmware)
            {
                throw new InvalidOperationException("Detected attempt to write non-firmware image as firmware, or vice versa");
            }

            if (cmd.IsFirmware)
            {
                // Firmware always goes under this fixed name, so the 30-character limit applies
                // only to ordinary files.
                filename = "FIRMWARE.OGZ";
            }
            else if (filename.Length > 30)
            {
                throw new InvalidOperationException("UPP cannot reliably handle filenames longer than 30 characters");
            }
            
            var data = new Hashtable();
            data["filename"] = filename;
            // Firmware is always unpacked, whatever cmd.Unpack says.
            data["unpack"] = (cmd.Unpack || cmd.IsFirmware);
            data["contents"] = cmd.FileData;
            data["usedisplay"] = true;
            if (_uiControl != null)
                data["events"] = _uiControl.GetRbaFileWriteProgressObject();

            var result = (Hashtable) _device.Ioctl(IOCTL_UPP_WRITE_FILE, data);
            // Any non-zero status throws, so the reboot notice below is reached only after a
            // successful firmware write.
            if ((int) result[(object)"status"] != 0)
                throw new InvalidOperationException("UPP file write failed with status " + result[(object)"status"]);
            if ((int) result[(object)"status"] == 0 && cmd.IsFirmware)
            {
                engine.DeviceWillReboot();
            }
        }

        private static readonly Regex _configKeyRegex = new Regex(@"^([0-9]+)_([0-9]+)$");

        public override void WriteConfig(ConfigWriteCommand cmd, PalPackageEngine engine)
        {
            // The key must be two digit groups joined by an underscore, so "12_3" gives bs "12"
            // and field "3".
            Match match = _configKeyRegex.Match(cmd.Key);
            if (!match.Success)
            {
                // Trying to write an unsupported key is probably an error in the
                // package; do not keep trying to write the package at least until
                // some UI is available to guide the user in some way.
                throw new PalUnsupportedCommandException("Invalid configuration key '" + cmd.Key + "'");
            }
            
            if (!_laneClosed)
            {
                _device.Ioctl(IOCTL_UPP_CYCLE_OFFLINE, 1);
                _laneClosed = true;
            }

            var bs = match.Groups[1].Value;
            var field = match.Groups[2].Value;
            var value = cmd.Value;
            _device.Ioctl(IOCTL_UPP_WRITE_CONFIG, (object)new[]{bs, field, value});

            // The written values take effect only after the device cycles offline.
            engine.SetActivationRequired(CommandActivationMethod.CycleOffline);
        }
        
        public override void ProcessVerifyConfig(VerifyConfigCommand cmd)
        {
            Configuration thisConfiguration = new Configuration();
            thisConfiguration.Name = cmd.Key;
            thisConfiguration.Expected = cmd.ExpectedValue;

            VerifyDeviceConfiguration.UppConfigs.Configurations.Add(thisConfiguration);
        }

        public override MsrLib.Util.DeviceConfiguration GetDeviceConfiguration()
        {
            return VerifyDeviceConfiguration;
        }
        
        public override void ExecuteVerify()
        {
            VerifyDeviceConfiguration = (UppLib.UppDeviceConfiguration)_device.CheckDeviceConfiguration(VerifyDeviceConfiguration);
        }

        public override ValidationResult[] GetValidationResults()
        {
            var _results = new List<ValidationResult>();
            // Leading '0' characters are ignored on both sides, so an expected "0012" matches a
            // reported "12". Only a mismatch adds a version row.
            if (_expectedversion != null)
            {
                // Sometime dealer add padding zeros to firmware so better to compare to check to strip the leading zeros to get exact match
                if (_expectedversion.TrimStart((char)48) != VerifyDeviceConfiguration.DeviceDetails.Version.TrimStart((char)48))
                    _results.Add(new ValidationResult("version", _expectedversion, VerifyDeviceConfiguration.DeviceDetails.Version));
            }

            // Each configuration and file entry adds a row, whether or not its values match.
            foreach (Configuration config in VerifyDeviceConfiguration.UppConfigs.Configurations)
            {
                _results.Add(new ValidationResult(config.Name, config.Expected, config.Value));
            }

            foreach (File file in VerifyDeviceConfiguration.Files)
            {
                _results.Add(new ValidationResult(file.Name, file.ExpectedChecksum, file.Checksum));
            }

            // Returns null, not an empty array, when there is nothing to report.
            if (_results.Count == 0) return null;
            return _results.ToArray();
        }
    }
}
