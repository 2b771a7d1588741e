using MsrLib;

namespace WelsaLor.PoiDrivers
{
    /// <summary>
    /// MsrLib will continue to be the interface used for most peripherals. MsrLibPoiDriver
    /// implements the "stock" versions of MsrLib and IPC/Synolix. Starting with the DM
    /// series, MSE systems have a different configuration where the peripherals communicate
    /// directly with the controller PC (instead of via the pinpad).
    /// 
    /// MsrLibPoiDriver just provides stock implementations for queries too. There are a few
    /// queries affected by specific peripheral capabilities e.g. "a device accepts scan data"
    /// vs "a device accepts keyboard data" vs "a device is keyboard data". These rules will
    /// not be encoded in the base MsrLibPoiDriver class, but derived driver classes may
    /// override individual behaviors.
    /// </summary>
    public class MsrLibPoiDriver : PoiDriver
    {
        public MsrLibPoiDriver(IMsrDeviceInstance dev) : base(dev)
        {
            // Every driver built from this class starts with the stock scan parser.
            ScanParser = new MsrInputScanParser();
        }

        /// <summary>
        /// The stock driver always reports that it can prompt for currency conversion.
        /// </summary>
        public override bool CanDccPrompt => true;
        /// <summary>
        /// Barcode wait in milliseconds, 180 seconds.
        /// </summary>
        public override int BarcodeReadWaitTimeout => 180000;
    }
}
