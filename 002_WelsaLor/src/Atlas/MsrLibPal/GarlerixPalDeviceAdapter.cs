/*
 * Sends PAL package and single-file writes to a device through Ioctl requests, each file described
 * by an options table from GetFileWriteOptions. For a package, the adapter passes itself as the
 * packing-list writer, and CreateFileWriteRequest builds each file's table from the stored package
 * command and engine.
 */
using System.Collections;
using System.IO;

using Atlas.PalEngine;

namespace Atlas.MsrLibPal
{
    class GarlerixPalDeviceAdapter : MsrLibPalDeviceAdapter, MsrLib.Garlerix.IGarlerixPackingListWriter
    {
        const int IOCTL_GARLERIX_WRITE_FILE = 0xC1000A;
        const int IOCTL_GARLERIX_WRITE_PACKAGE = 0xC1004A;

        PalDevicePackageCommand _pkgcmd;
        private PalPackageEngine _pkgengine;

        public GarlerixPalDeviceAdapter(MsrLib.IMsrDeviceInstance device, IPalUiControl uiControl)
            : base(device,uiControl)
        {           
        }

        /// <summary>
        /// An empty configuration, returned as is by GetDeviceConfiguration and never filled, since
        /// ProcessVerifyConfig does nothing.
        /// </summary>
        private readonly MsrLib.Util.DeviceConfiguration VerifyDeviceConfiguration = new MsrLib.Util.DeviceConfiguration();

        public override MsrLib.Util.DeviceConfiguration GetDeviceConfiguration()
        {
            return VerifyDeviceConfiguration;
        }

        public override void ProcessVerifyConfig(VerifyConfigCommand cmd)
        {
        }

        public override void CycleOffline()
        {
            // The GARLERIX automatically returns to the online state. No action is needed.
        }

        public override void WritePackage(PalDevicePackageCommand cmd, PalPackageEngine engine)
        {
            // These fields must be set before the Ioctl, because CreateFileWriteRequest reads them
            // and would fail on null if run first.
            _pkgcmd = cmd;
            _pkgengine = engine;
            _device.Ioctl(IOCTL_GARLERIX_WRITE_PACKAGE, this);
            // Runs only after the Ioctl returns, telling the engine the device will restart.
            engine.DeviceWillReboot();
        }

        public override void WriteFile(PalDeviceWriteCommand cmd, PalPackageEngine engine)
        {
            object Options = GetFileWriteOptions(cmd);
            _device.Ioctl(IOCTL_GARLERIX_WRITE_FILE, Options);
        }

        private IDictionary GetFileWriteOptions(PalDeviceWriteCommand cmd)
        {
            Hashtable opts = new Hashtable();
            opts["filename"] = cmd.Filename;
            opts["contents"] = cmd.FileData;
            opts["progressdelay"] = 500;
            // Without a UI control the events entry is left out.
            if (_uiControl != null)
            {
                opts["events"] = _uiControl.GetRbaFileWriteProgressObject();
            }
            return opts;
        }

        public IDictionary CreateFileWriteRequest(string filename)
        {
            // The request keeps the bare filename, while the contents are read from the path under
            // the package Location.
            string filepath = Path.Combine(_pkgcmd.Location, filename);
            var cmd = new PalDeviceWriteCommand();
            cmd.Filename = filename;
            _pkgengine.GetFileContents(filepath, cmd);
            return GetFileWriteOptions(cmd);
        }
    }
}
