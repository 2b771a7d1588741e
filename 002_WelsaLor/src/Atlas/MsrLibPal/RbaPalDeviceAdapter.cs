/*
 * Adapter for devices with the "rba" driver. File writes check naming rules before the Ioctl and
 * throw on a nonzero status; a successful firmware write tells the engine the device will reboot.
 * The first configuration write takes the lane offline, and each write sends a section and key
 * parsed from the command key; CycleOffline reopens the lane so the next write closes it again.
 * Verification records configs in an RbaDeviceConfiguration, which the device then checks.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text.RegularExpressions;

using RbaLib;
using Atlas.PalEngine;


namespace Atlas.MsrLibPal
{
    class RbaPalDeviceAdapter : MsrLibPalDeviceAdapter
    {
        private const int IOCTL_RBA_WRITE_FILE = 0x0041000A;
        private const int IOCTL_RBA_CYCLE_OFFLINE = 0x00410046;
        private const int IOCTL_RBA_WRITE_CONFIG = 0x00410006;

        RbaDeviceConfiguration VerifyDeviceConfiguration;

        public RbaPalDeviceAdapter(MsrLib.IMsrDeviceInstance device, IPalUiControl uiControl)
            : base(device, uiControl)
        {
            VerifyDeviceConfiguration = new RbaDeviceConfiguration();
        }

        /// <summary>
        /// True once a config write has taken the lane offline; later writes skip that Ioctl until
        /// CycleOffline sets this back to false.
        /// </summary>
        private bool _laneClosed = false;

        public override void CycleOffline()
        {
            _device.Ioctl(IOCTL_RBA_CYCLE_OFFLINE, null);
            _laneClosed = false;
        }

        public override void WriteFile(PalDeviceWriteCommand cmd, PalPackageEngine engine)
        {

            var filename = cmd.Filename.ToUpperInvariant();
            // A .OGZ name must come with IsFirmware and any other name without it. Firmware is
            // always stored as FIRMWARE.OGZ, and other names over 13 characters, such as
            // "SETTINGSFILE1.DAT" at 17, are refused.
            if (filename.EndsWith(".OGZ") != cmd.IsFirmware)
                throw new InvalidOperationException("Detected attempt to write non-firmware image as firmware, or vice versa");

            if (cmd.IsFirmware)
                filename = "FIRMWARE.OGZ";
            else if (filename.Length > 13)
                throw new InvalidOperationException("RBA cannot reliably handle filenames longer than 13 characters");

            var miowriteparams = new Hashtable();
            miowriteparams["filename"] = filename;
            // Firmware is unpacked even when Unpack is false.
            miowriteparams["unpack"] = cmd.Unpack || cmd.IsFirmware;
            miowriteparams["contents"] = cmd.FileData;
            miowriteparams["usedisplay"] = true;
            miowriteparams["progressdelay"] = 500;
            // Progress events are attached only when a UI control was given.
            if (_uiControl != null)
            {
                miowriteparams["events"] = _uiControl.GetRbaFileWriteProgressObject();
            }

            var retval = (Hashtable)_device.Ioctl(IOCTL_RBA_WRITE_FILE, miowriteparams);
            // The result must be a Hashtable holding an int under "status"; anything else fails
            // the cast.
            var status = (int)retval["status"];
            if (status != 0)
                throw new InvalidOperationException("RBA file write failed with status " + status);
            if (status == 0 && cmd.IsFirmware)
            {
                engine.DeviceWillReboot();
            }
        }

        static readonly Regex _configKeyRegex = new Regex(@"^([0-9]+)_([0-9]+)$");

        public override void WriteConfig(Atlas.PalEngine.ConfigWriteCommand cmd, PalPackageEngine engine)
        {
            // A key must be two digit groups joined by an underscore. For example, "7_15" writes
            // the value to section 7, key 15, while "7-15" or "A_1" throws.
            var m = _configKeyRegex.Match(cmd.Key);
            if (!m.Success)
                throw new PalUnsupportedCommandException("Invalid configuration key '" + cmd.Key + "'");
            if (!_laneClosed)
            {
                // The argument 1 takes the lane offline before the first config write;
                // CycleOffline sends the same code with null.
                _device.Ioctl(IOCTL_RBA_CYCLE_OFFLINE, (int)1);
                _laneClosed = true;
            }
            var configsecstr = m.Groups[1].Value;
            var configkeystr = m.Groups[2].Value;
            var configvalstr = cmd.Value;
            var configstatus = _device.Ioctl(IOCTL_RBA_WRITE_CONFIG, new string[] { configsecstr, configkeystr, configvalstr });
            engine.SetActivationRequired(CommandActivationMethod.CycleOffline);
        }
        public override void ProcessVerifyConfig(VerifyConfigCommand cmd)
        {
            var config = new global::MsrLib.Util.DeviceConfigurationElements.Configuration();
            config.Name = cmd.Key;
            config.Expected = cmd.ExpectedValue;
            VerifyDeviceConfiguration.RbaConfigs.Configurations.Add(config);
        }

        public override MsrLib.Util.DeviceConfiguration GetDeviceConfiguration()
        {
            return VerifyDeviceConfiguration;
        }

        public override void ExecuteVerify()
        {
            VerifyDeviceConfiguration = (RbaDeviceConfiguration) _device.CheckDeviceConfiguration(VerifyDeviceConfiguration); 
        }

        public override ValidationResult[] GetValidationResults()
        {
            var vr = new List<ValidationResult>();

            // Leading zeros are ignored when versions are compared, and each recorded config and
            // file is reported whether or not it matches; null means there was nothing to report.
            if (_expectedversion != null && _expectedversion.TrimStart('0') != VerifyDeviceConfiguration.DeviceDetails.Version.TrimStart('0'))
                vr.Add(new ValidationResult("version", _expectedversion, VerifyDeviceConfiguration.DeviceDetails.Version));

            foreach (var config in VerifyDeviceConfiguration.RbaConfigs.Configurations)
            { 
                vr.Add(new ValidationResult(config.Name, config.Expected, config.Value));
            }
            foreach (var file in VerifyDeviceConfiguration.Files)
            {
                vr.Add(new ValidationResult(file.Name, file.ExpectedChecksum, file.Checksum));
            }

            if (vr.Count == 0)
                return null;

            return vr.ToArray();

        }
    }
}
