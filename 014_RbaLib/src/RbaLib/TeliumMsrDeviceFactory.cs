/*
 * Builds Telium/RBA device drivers in two steps. A subclass first picks a stream factory from the
 * create parameters, or returns null when the device is not supported. The chosen stream is then
 * wrapped in a driver object by CreateMsrDeviceObject. The static helpers open the different
 * underlying device kinds as TeliumStreamBase streams. They also read configuration settings that
 * decide which driver name claims two specific USB vendor/product pairs.
 */
using MsrLib;
using MsrLib.Logging;
using MsrLib.IoKit;

namespace RbaLib {
    /// <summary>
    ///  An <see cref="IMsrDeviceFactory"/> for Telium/RBA-based MSR devices.
    /// </summary>
    internal abstract class TeliumMsrDeviceFactory : IMsrDeviceFactory {
        #region IMsrDeviceFactory implementation

        public MsrDeviceFactoryMethod GetFactoryMethod (MsrDeviceCreateParams cp, IMsrLogger logger)
        {
            // The stream factory is chosen once, from cp. The returned delegate then applies it to
            // whatever parameters it is later called with.
            var fact = this.GetStreamFactory (cp);
            if (fact == null) {
                return null;
            }

            return createParams =>
            {
                IMsrDeviceDriver ret = null;
                var stream = fact (createParams);
                // A factory can return null, for example when a libusb device fails to open. The
                // delegate then yields a null driver instead of throwing.
                if (stream != null) {
                    ret = CreateMsrDeviceObject (stream, createParams);
                }
                return ret;
            };
        }

        /// <summary>
        ///  Retrieves the underlying object for the unit.
        /// </summary>
        /// 
        /// <returns>
        ///  If the device is supported and GetUsbVendorId/ProductId return
        ///  a supported pair of values, will return
        ///  an <see cref="TeliumWin32CdcStream"/>, <see cref="TeliumHidStream"/>, or
        ///  <see cref="TeliumNetworkStream"/> depending on the input type.
        /// </returns>
        public TeliumStreamBase GetStream (MsrDeviceCreateParams cp)
        {
            var fact = this.GetStreamFactory (cp);
            if (fact != null) {
                return fact (cp);
            }
            return null;
        }

        #endregion

        protected delegate TeliumStreamBase StreamFactory (MsrDeviceCreateParams cp);
        protected abstract StreamFactory GetStreamFactory (MsrDeviceCreateParams cp);
        protected abstract IMsrDeviceDriver CreateMsrDeviceObject (TeliumStreamBase stream, MsrDeviceCreateParams cp);
        protected abstract bool IsUsbDeviceSupported (int vid, int pid);

        protected bool IsUsbDeviceSupported (MsrDeviceCreateParams cp)
        {
            var props = cp.DeviceProperties;

            var vid = props.GetUsbVendorId ();
            // A negative ID means the property is unavailable, and the device is treated as
            // unsupported without asking the subclass.
            if (vid < 0) {
                return false;
            }
            var pid = props.GetUsbProductId ();
            if (pid < 0) {
                return false;
            }
            return IsUsbDeviceSupported (vid, pid);
        }

        internal static bool Check079B0028Compatibility (MsrLibKernelImpl kernel, string driverName,
                                                         int vid, int pid)
        {
            // Returns true only when both IDs match exactly and the configured driver name equals
            // driverName. Every other pair returns false.
            if (vid == 0x079B && pid == 0x0028) {
                if (Get079B0028DriverName (kernel) == driverName) {
                    return true;
                }
            }

            return false;
        }

        internal static string Get079B0028DriverName (MsrLibKernelImpl kernel)
        {
            // An explicit driver-name setting takes precedence. Otherwise the boolean setting
            // chooses "rba" when true and "cpx" when false or absent.
            var driver = MsrLibConfig.GetStringSetting (kernel, "usb_079B_0028_driver");
            if (driver != null) {
                return driver;
            }

            if (MsrLibConfig.GetBoolSetting (kernel, "usb079B0028_is_rba", false)) {
                return "rba";
            }
            else {
                return "cpx";
            }
        }

        internal static string Get0B000081DriverName (MsrLibKernelImpl kernel)
        {
            // Falls back to "upp" when no driver-name setting is configured.
            var driver = MsrLibConfig.GetStringSetting (kernel, "usb_0B00_0081_driver");
            if (driver != null) {
                return driver;
            }

            return "upp";
        }

		protected static TeliumStreamBase CreateStreamFromSocketDevice (MsrDeviceCreateParams cp)
		{
			// These helpers cast cp.Device directly, so the caller must choose the helper that
			// matches the device's actual type.
			return new TeliumNetworkStream ((SocketDevice)cp.Device);
		}

		protected static TeliumStreamBase CreateStreamFromGenericStreamDevice (MsrDeviceCreateParams cp)
		{
			return new TeliumGenericStream((IGenericStreamDevice)cp.Device);
		}

		protected static TeliumStreamBase CreateStreamFromHidDeviceInfo(MsrDeviceCreateParams cp)
		{
			return new TeliumHidStream(((IHidDeviceInfo)cp.Device).Open());
		}

		protected static TeliumStreamBase CreateStreamFromHidDevice(MsrDeviceCreateParams cp)
		{
			return new TeliumHidStream((IHidDevice)cp.Device);
		}

		protected static TeliumStreamBase CreateStreamFromLibUsb(MsrDeviceCreateParams cp)
		{
			LibUsbDotNet.UsbDevice lusb;
			// When Open returns false, no stream is created and the method returns null.
			if (((LibUsbDeviceWrapper)cp.Device).Open (out lusb)) {
				return new TeliumWin32CdcStream (lusb);
			}

			return null;
		}
    }
}
