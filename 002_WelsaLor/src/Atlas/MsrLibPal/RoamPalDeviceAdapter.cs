/*
 * Adapter for devices picked by the factory for the "rua" driver. It writes files and EMV settings
 * through two Ioctl codes. It verifies only the version and file checksums, since
 * ProcessVerifyConfig records nothing. CycleOffline is not overridden, so cycling this adapter
 * offline throws NotSupportedException from the base class.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using LorroTra.Configuration;
using Atlas.PalEngine;

namespace Atlas.MsrLibPal
{
    class RoamPalDeviceAdapter : MsrLibPalDeviceAdapter
    {
        private RoamDeviceConfiguration VerifyDeviceConfiguration;

        public RoamPalDeviceAdapter(MsrLib.IMsrDeviceInstance device, IPalUiControl uiControl)
            : base(device, uiControl)
        {
            VerifyDeviceConfiguration = new RoamDeviceConfiguration();
        }

        public override MsrLib.Util.DeviceConfiguration GetDeviceConfiguration()
        {
            return VerifyDeviceConfiguration;
        }

        public override void ExecuteVerify()
        {
            // The device's answer replaces the object that held the expected values, so
            // GetValidationResults must come after this call.
            VerifyDeviceConfiguration = (RoamDeviceConfiguration)_device.CheckDeviceConfiguration(VerifyDeviceConfiguration);
        }

        public override ValidationResult[] GetValidationResults()
        {
            var vr = new System.Collections.Generic.List<ValidationResult>();

            // An expected "0200" and a reported "200" count as equal, and each recorded file is
            // reported whether or not its checksum matches.
            if (_expectedversion != null && _expectedversion.TrimStart('0') != VerifyDeviceConfiguration.DeviceDetails.Version.TrimStart('0'))
                vr.Add(new ValidationResult("version", _expectedversion, VerifyDeviceConfiguration.DeviceDetails.Version));
 
            foreach (var file in VerifyDeviceConfiguration.Files)
                vr.Add(new ValidationResult(file.Name, file.ExpectedChecksum, file.Checksum));

            if (vr.Count == 0)
                return null;

            return vr.ToArray();

        }

        public override void ProcessVerifyConfig(VerifyConfigCommand cmd)
        {
        }

        private const int IOCTL_ROAM_UPDATE_EMV_SETTINGS = 0x01c10052;
        private const int IOCTL_ROAM_WRITE_FILE = 0x01c1000a;

        public override void WriteFile(PalDeviceWriteCommand cmd, PalPackageEngine engine)
        {
            Hashtable arg = new Hashtable();
            arg["filename"] = cmd.Filename;
            // Only firmware is marked for unpacking on the device.
            arg["unpack"] = cmd.IsFirmware;
            arg["contents"] = cmd.FileData;

            var r = _device.Ioctl(IOCTL_ROAM_WRITE_FILE, arg);
            // The engine is told to expect a reboot only when a firmware write returns boolean
            // true; any other result, null included, leaves it unchanged.
            if (cmd.IsFirmware && r is Boolean && (bool)r == true)
                engine.DeviceWillReboot();
        }

        private XmlDocument LoadXmlFile(PalDevicePackageCommand pkgcmd, PalPackageEngine engine, string filename)
        {
            var written = new PalDeviceWriteCommand();

            written.Filename = filename;
            engine.GetFileContents(filename, written);

            var doc = new XmlDocument();
            doc.Load(new MemoryStream(written.FileData));

            return doc;


        }
        public override void WritePackage(PalDevicePackageCommand cmd, PalPackageEngine engine)
        {
            var arg = new Hashtable();

            // Both files are loaded before the Ioctl, so one that fails to load stops the update
            // before anything is sent.
            arg.Add("EMVCONTACT", LoadXmlFile(cmd, engine, "EMVCONTACT.XML"));
            arg.Add("EMVCLESS", LoadXmlFile(cmd, engine, "EMVCLESS.XML"));

            _device.Ioctl(IOCTL_ROAM_UPDATE_EMV_SETTINGS, arg);
        }
    }
}
