/*
 * Adapter for devices with the "ram" driver; each write goes to the device as an Ioctl code with a
 * Hashtable or string array argument. Configuration writes mark the package for activation by
 * cycling offline. WritePackage loads two EMV XML files from the package and sends them in one
 * settings update. Verification records expected configuration values in a RamDeviceConfiguration,
 * has the device check it, and then reports each recorded entry.
 */
using Atlas.PalEngine;
using RbaLib.Ram;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Atlas.MsrLibPal
{
    class RamPalDeviceAdapter : MsrLibPalDeviceAdapter
    {
        private const int IOCTL_RAM_UPDATE_EMV_SETTINGS = 0x01010052;

        private const int IOCTL_RAM_WRITE_FILE = 0x0101000A;
        public const int IOCTL_RAM_WRITE_CONFIG = 0x00010006;
        public const int IOCTL_RAM_READ_CONFIG = 0x00010005;

        public const int IOCTL_RAM_CYCLE_OFFLINE = 0x01010046;

        /// <summary>
        /// Holds the expected values before ExecuteVerify and the device's answer after it, because
        /// ExecuteVerify replaces the object rather than changing it.
        /// </summary>
        RamDeviceConfiguration VerifyDeviceConfiguration;

        public RamPalDeviceAdapter(MsrLib.IMsrDeviceInstance device, IPalUiControl uiControl)
            : base(device, uiControl)
        {
            VerifyDeviceConfiguration = new RamDeviceConfiguration();
        }

        private XmlDocument LoadXmlFile(PalDevicePackageCommand pkgcmd, PalPackageEngine engine , string filename)
        {
            var written = new PalDeviceWriteCommand(); 

            written.Filename = filename;
            // The engine supplies the named file's bytes in FileData, and they are parsed as XML;
            // content that is not well-formed XML makes Load throw.
            engine.GetFileContents(filename, written);

            var doc = new XmlDocument();
            doc.Load(new System.IO.MemoryStream(written.FileData));

            return doc;

            
        }

        public override void WritePackage(PalDevicePackageCommand cmd, PalPackageEngine engine)
        {
            var rampackages = new Hashtable();

            rampackages.Add("EMVCONTACT", LoadXmlFile(cmd, engine, "EMVCONTACT.XML"));
            rampackages.Add("EMVCLESS", LoadXmlFile(cmd, engine, "EMVCLESS.XML")); 

            // Both files are loaded before this call, so one that fails to load stops the update
            // before the device receives either.
            _device.Ioctl(IOCTL_RAM_UPDATE_EMV_SETTINGS, (object)rampackages);

        }
        public override void CycleOffline()
        {
            _device.Ioctl(IOCTL_RAM_CYCLE_OFFLINE, null);
        }

        public override void WriteFile(PalDeviceWriteCommand cmd, PalPackageEngine engine)
        {
            var miowriteparams = new Hashtable();
            // The device path comes from FixFileName, and the IsFirmware flag is sent under the
            // "isConfig" key.
            miowriteparams["filename"] = FixFileName(cmd.Filename);
            miowriteparams["isConfig"] = cmd.IsFirmware;
            miowriteparams["contents"] = cmd.FileData;
            _device.Ioctl(IOCTL_RAM_WRITE_FILE, (object)miowriteparams);
        }

        public override void WriteConfig(ConfigWriteCommand cmd, PalPackageEngine engine)
        {
            _device.Ioctl(IOCTL_RAM_WRITE_CONFIG, (object)new string[] { cmd.Key, cmd.Value });
            engine.SetActivationRequired(CommandActivationMethod.CycleOffline);
        }

        private static String FixFileName(String file)
        {
            var cultureInfo = CultureInfo.GetCultureInfo("en-US");
            // Upper-casing uses en-US rather than the current culture, so the result does not
            // depend on the machine's locale. For example, "emvparm.dat" becomes
            // "/HOST/EMVPARM.DAT", and a name containing a slash is refused.
            file = file.ToUpper(cultureInfo);
            if (file.IndexOf('/') >= 0)
                throw new NotSupportedException("FileNames can't have slashes");
            file = "/HOST/" + file;

            return file;
        }

        public override void ProcessVerifyConfig(VerifyConfigCommand cmd)
        {
            var config = new global::MsrLib.Util.DeviceConfigurationElements.Configuration();
            config.Name = cmd.Key;
            config.Expected = cmd.ExpectedValue;
            VerifyDeviceConfiguration.RamConfigs.Configurations.Add(config);

        }

        public override MsrLib.Util.DeviceConfiguration GetDeviceConfiguration()
        {
            return VerifyDeviceConfiguration;
        }

        public override void ExecuteVerify()
        {
            VerifyDeviceConfiguration =  (RamDeviceConfiguration)_device.CheckDeviceConfiguration(VerifyDeviceConfiguration);
        }

        public override ValidationResult[] GetValidationResults()
        {
            List<ValidationResult> vr = new List<ValidationResult>();

            // Leading zeros are ignored, so an expected "0102" matches a reported "102"; any other
            // difference adds a "version" result.
            if (_expectedversion != null && _expectedversion.TrimStart('0') != VerifyDeviceConfiguration.DeviceDetails.Version.TrimStart('0'))
                 vr.Add(new ValidationResult("version", _expectedversion, VerifyDeviceConfiguration.DeviceDetails.Version));

            // Each recorded config and file is reported with its expected and actual values
            // whether or not they match. Null is returned only when nothing was recorded and the
            // version matched or was not requested.
            foreach (var config in VerifyDeviceConfiguration.RamConfigs.Configurations)
                 vr.Add(new ValidationResult(config.Name, config.Expected, config.Value));
 
            foreach (var file in VerifyDeviceConfiguration.Files)
                vr.Add(new ValidationResult(file.Name, file.ExpectedChecksum, file.Checksum));

            if (vr.Count == 0)
                return null;

            return vr.ToArray();
        }
    }
}
