/*
 * Picks a driver constructor for a HID device, checking the Magtek table first and then
 * IDTechSecureMag. Either chosen method opens the device and wraps the resulting reader in a
 * SimpleMsrDevice. Non-HID or unrecognised devices yield null.
 */
using MsrLib;
using MsrLib.Logging;
using MsrLib.IoKit;

namespace SimpleMsrLib
{
	internal class SimpleMsrDeviceFactory : IMsrDeviceFactory
	{
		public MsrDeviceFactoryMethod GetFactoryMethod(MsrDeviceCreateParams cp, IMsrLogger logger)
		{
			if (!(cp.Device is IHidDeviceInfo hidDeviceInfo))
			{
				return null;
			}
			if (MagtekReader.IsKnownReader(hidDeviceInfo, HidCardReaderMode.HID))
			{
				return CreateMagtekReader;
			}
			if (IDTechSecureMag.IsKnownReader(hidDeviceInfo, HidCardReaderMode.HID))
			{
				return CreateIdtechReader;
			}
			return null;
		}

		private IMsrDeviceDriver CreateMagtekReader(MsrDeviceCreateParams cp)
		{
			return new SimpleMsrDevice(new MagtekReader(((IHidDeviceInfo)cp.Device).Open()), cp);
		}

		private IMsrDeviceDriver CreateIdtechReader(MsrDeviceCreateParams cp)
		{
			return new SimpleMsrDevice(IDTechSecureMag.OpenReader(((IHidDeviceInfo)cp.Device).Open(), true, null), cp);
		}
	}
}
