/*
 * Builds device adapters for the device on one lane and makes sure the physical unit stays the
 * same. Create reads the lane's current device and stores its properties as the original. Later,
 * CreateAdapter(int) waits for a device, compares its identifier with that original and picks an
 * adapter class from the device's driver name. An identifier joins the firmware type code and the
 * app serial number, so a different unit on the same lane is rejected instead of adapted.
 */
using MsrLib;
using MsrLib.Logging;
using Atlas.PalEngine;
using System.Threading;

namespace Atlas.MsrLibPal
{
    public class MsrLibPalDeviceAdapterFactory : IPalDeviceAdapterFactory
    {
        private const string ComponentName = "MsrLibPalDeviceAdapterFactory";

        protected readonly IMsrDeviceEndpoint _lane;
        protected readonly IPalUiControl _uiControl;
        protected readonly PalComponentLogger _logger;
        protected readonly PalDeviceProperties _originalDeviceProperties;

        public static string GetPoiDeviceIdentifier(IMsrDeviceInstance devinst)
        {
            return GetPoiDeviceIdentifier(devinst.Properties);
        }

        private static string GetPoiDeviceIdentifier(MsrLib.MsrDeviceProperties libprops)
        {
            // For example, type code "R1" and serial "123" give the identifier "R1:123".
            return (libprops.FirmwareTypeCode + ":" + libprops.AppSerialNumber);
        }

        public static PalDeviceProperties GetPalDeviceProperties(IMsrDeviceInstance devinst)
        {
            var libprops = devinst.Properties;
            return new PalDeviceProperties
            {
                DeviceId = GetPoiDeviceIdentifier(libprops),
                FirmwareTypeCode = libprops.FirmwareTypeCode,
                FirmwareVersion = libprops.FirmwareVersion,
                DriverId = libprops.Driver,
                SegmentId = libprops.SegmentId,
                ProfileId = libprops.ProfileId
            };
        }

        public PalDeviceProperties GetOriginalDeviceProperties()
        {
            return _originalDeviceProperties;
        }

        public string DeviceId
        {
            get { return _originalDeviceProperties.DeviceId; }
        }

        public static MsrLibPalDeviceAdapterFactory Create(
            IMsrDeviceEndpoint lane, IPalUiControl uiControl, IPalLogger logger)
        {
            var devinst = lane.GetCurrentDevice();
            // With no current device there is no factory, and callers get null rather than an
            // exception.
            if (devinst == null)
                return null;
            var props = GetPalDeviceProperties(devinst);
            return new MsrLibPalDeviceAdapterFactory(lane, uiControl, props, logger);
        }

        private MsrLibPalDeviceAdapterFactory(
            IMsrDeviceEndpoint lane, IPalUiControl uiControl, PalDeviceProperties originalDeviceProperties, IPalLogger logger)
        {
            _lane = lane;
            _uiControl = uiControl;
            _originalDeviceProperties = originalDeviceProperties;
            _logger = new PalComponentLogger(logger, ComponentName);
        }

        private void LogMessage(string message)
        {
            _logger.LogMessage(message);
        }

        private void LogMessage(string format, params object[] args)
        {
            _logger.LogMessage(format, args);
        }

        private IMsrDeviceInstance WaitForDevice(int timeout)
        {
            const int SIX_SECONDS = 6000;
            // Polls timeout / 6000 times, sleeping six seconds after each miss, then makes one
            // last attempt. A 20000 ms timeout gives three polls with 18 s of sleep plus a final
            // call, and anything under 6000 ms gives only the final call.
            for (int i = timeout / SIX_SECONDS, j = 0; j < i; j++)
            {
                var devinst = _lane.FindDevice(true);
                if (devinst != null)
                {
                    return devinst;
                }
                Thread.Sleep(SIX_SECONDS);
            }
            return _lane.FindDevice(true);
        }
        
       protected virtual IPalDeviceAdapter CreateAdapter(IMsrDeviceInstance dev)
        { 
          // Driver names match exactly and case-sensitively; any other name yields an
          // UnsupportedDriverDeviceAdapter, never null.
          switch (dev.Properties.Driver) 
            { 
              case "rba": 
                  return new RbaPalDeviceAdapter(dev, _uiControl);
              case "ram": 
                  return new RamPalDeviceAdapter(dev, _uiControl);
              case "garlerix": 
                  return new GarlerixPalDeviceAdapter(dev, _uiControl);
              case "upp": 
                  return new UppPalDeviceAdapter(dev, _uiControl); 
              case "rua": 
                  return new RoamPalDeviceAdapter(dev, _uiControl); 
              default: 
                  return new UnsupportedDriverDeviceAdapter(dev, _uiControl); 
            }
        }

        public IPalDeviceAdapter CreateAdapter(int timeout)
        {
            var devinst = WaitForDevice(timeout);
            // Null here means no device appeared within the timeout.
            if (devinst == null)
                return null;
            var newprops = GetPalDeviceProperties(devinst);
            // A device that returns with another identifier is logged and rejected with
            // PalDeviceChangedException, so no adapter is made for a swapped unit.
            if (newprops.DeviceId != _originalDeviceProperties.DeviceId)
            {
                _logger.LogMessage("*** WARNING *** Physical device changed (original {0}, now {1})",
                    _originalDeviceProperties.DeviceId, newprops.DeviceId);
                throw new PalDeviceChangedException(_originalDeviceProperties.DeviceId, newprops.DeviceId);
            }
            return CreateAdapter(devinst);
        }

    }

}
