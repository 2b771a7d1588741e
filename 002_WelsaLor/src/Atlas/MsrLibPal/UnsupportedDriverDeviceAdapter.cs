using Atlas.PalEngine;

namespace Atlas.MsrLibPal
{
    /// <summary>
    /// Adapter for a driver with no PAL support. Writes abort the package as unsupported; reboot,
    /// verify requests and the (empty) configuration behave as on the other adapters.
    /// </summary>
    class UnsupportedDriverDeviceAdapter : MsrLibPalDeviceAdapter
    {
        private readonly MsrLib.Util.DeviceConfiguration VerifyDeviceConfiguration = new MsrLib.Util.DeviceConfiguration();

        public UnsupportedDriverDeviceAdapter(MsrLib.IMsrDeviceInstance device, IPalUiControl uiControl)
            : base(device, uiControl)
        {
        }

        public override void WriteFile(PalDeviceWriteCommand cmd, PalPackageEngine engine)
        {
            throw new PalUnsupportedCommandException("Command not supported by driver '" + _device.Properties.Driver + "': write " + cmd.Filename);
        }

        public override void WritePackage(PalDevicePackageCommand cmd, PalPackageEngine engine)
        {
            throw new PalUnsupportedCommandException("Command not supported by driver '" + _device.Properties.Driver + "': package " + cmd.Location);
        }

        public override void ProcessVerifyConfig(VerifyConfigCommand cmd)
        {
        }

        public override MsrLib.Util.DeviceConfiguration GetDeviceConfiguration()
        {
            return VerifyDeviceConfiguration;
        }
    }
}
