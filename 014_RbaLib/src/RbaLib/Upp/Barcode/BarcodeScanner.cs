using System;
using MsrLib.Logging;
using RbaLib.Upp.Enums;
using RbaLib.Upp.Messages;

namespace RbaLib.Upp.Barcode
{
    /// <summary>
    /// Class which supports barcode scanning functionality.
    /// </summary>
    internal class BarcodeScanner
    {

        /// <summary>
        /// All four collaborators are required and are never replaced after construction.
        /// </summary>
        private readonly UppCommManager _commManager;
        private readonly UppConfigurationManager _configurationManager;
        private readonly UppCompatibilityChecker _compatibilityChecker;
        private readonly IMsrLogger _logger;

        /// <summary>
        /// Backing store for <see cref="PoweredOn"/>
        /// </summary>
        private bool _poweredOn;

        /// <summary>
        /// Backing store for <see cref="ScanRunning"/>
        /// </summary>
        private bool _scanRunning;

        /// <summary>
        /// Gets a value indicating whether the barcode scanner is currently powered on.
        /// </summary>
        public bool PoweredOn
        {
            get
            {
                return _poweredOn;
            }

            private set
            {
                _poweredOn = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether a barcode scan is currently running.
        /// </summary>
        public bool ScanRunning
        {
            get
            {
                return _scanRunning;
            }

            private set
            {
                _scanRunning = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating the type of barcode scanner device in use
        /// </summary>
        public BarcodeDeviceType BarcodeDeviceType { get; set; } = BarcodeDeviceType.None;

        /// <summary>
        /// Initializes a new instance of the <see cref="BarcodeScanner"/> class
        /// </summary>
        /// <param name="commManager">Reference to <see cref="UppCommManager"/> on which device response timeout</param>
        /// <param name="configurationManager">Reference to <see cref="UppConfigurationManager"/> containing device-specific configuration item values</param>
        /// <param name="compatibilityChecker">Reference to <see cref="UppCompatibilityChecker"/> in use</param>
        /// <param name="logger">Reference to <see cref="IMsrLogger"/> in use</param>
        /// <exception cref="ArgumentNullException"/>
        public BarcodeScanner(UppCommManager commManager, UppConfigurationManager configurationManager, UppCompatibilityChecker compatibilityChecker, IMsrLogger logger)
        {
            if (commManager == null)
            {
                throw new ArgumentNullException("commManager");
            }

            if (configurationManager == null)
            {
                throw new ArgumentNullException("configurationManager");
            }

            if (compatibilityChecker == null)
            {
                throw new ArgumentNullException("compatibilityChecker");
            }

            if (logger == null)
            {
                throw new ArgumentNullException(nameof(logger));
            }

            _commManager = commManager;
            _configurationManager = configurationManager;
            _compatibilityChecker = compatibilityChecker;
            _logger = logger;
        }

        /// <summary>
        /// Gets a value indicating whether barcode scanning can be enabled.
        /// </summary>
        /// <returns>Returns true if barcode scanning can be enabled.</returns>
        public bool CanUseBarcodeScanner()
        {
            // Checked first because the older firmware cannot answer any barcode message, so the
            // later configuration values would not matter.
            if (!_compatibilityChecker.SupportsBarcodeReaderMessages)
            {
                _logger.LogMessage(MsrLogLevel.Warning, "UPP version does not support barcode scanning (must be at least 6.41.00)");
                return false;
            }

            if (_configurationManager.BarcodeDeviceType == BarcodeDeviceType.None)
            {
                _logger.LogMessage(MsrLogLevel.Warning, "Barcode device type is set to \"None\", barcode scanning is disabled");
                return false;
            }

            // A missing camera blocks scanning, but an unknown camera status does not;
            // NotSupported is only logged and the method still returns true.
            if (_configurationManager.CameraStatus == CameraSupportStatus.NoCameraInstalled)
            {
                _logger.LogMessage(MsrLogLevel.Warning, "Device does not include a camera, barcode scanning is disabled.");
                return false;
            }

            if (_configurationManager.CameraStatus == CameraSupportStatus.StatusNotSupportedByDevice)
            {
                _logger.LogMessage(MsrLogLevel.Warning, "UPP version does not support camera status reporting.");
            }

            return true;
        }

        /// <summary>
        /// Ends the current scan session and powers off the attached barcode reader.
        /// </summary>
        /// <returns>Returns true if the barcode scanner was successfully reset.</returns>
        public bool Reset()
        {
            // Reset needs the full readiness check, including the camera status, unlike PowerOff
            // and StopScan, which check only the firmware and device type.
            if (!CanUseBarcodeScanner())
            {
                return false;
            }

            // The non-short-circuit & makes sure PowerOff is still attempted when StopScan fails,
            // for example because a scan was not running or power was already off. The result is
            // true only if both succeed.
            return StopScan() & PowerOff();
        }

        /// <summary>
        /// Supplies power to the attached barcode reader.
        /// </summary>
        /// <returns>Returns true if successful.</returns>
        public bool PowerOn()
        {
            if (!CanUseBarcodeScanner())
            {
                return false;
            }

            // This call blocks until the device answers or the comm manager's timeout expires.
            BarcodeReaderSetPowerResponse resp = _commManager.SendAndReceive<BarcodeReaderSetPowerResponse>(
                BarcodeReaderSetPowerRequest.SerializeSetPowerOn(_configurationManager.DeviceEncoding),
                BarcodeReaderSetPowerResponse.Filter,
                BarcodeReaderSetPowerResponse.Parse);

            if (resp.Status == BarcodeReaderSetPowerResponse.PowerStatus.Success)
            {
                _logger.LogMessage(MsrLogLevel.Debug4, "Turned barcode scanner power on");
                PoweredOn = true;
                return true;
            }

            _logger.LogMessage(MsrLogLevel.Warning, "Powering on barcode scanner failed: {0}", resp.Status);
            // A failed power-on clears PoweredOn even if the scanner had been on, so StartScan and
            // StopScan will refuse to run until a later power-on succeeds.
            PoweredOn = false;
            return false;
        }

        /// <summary>
        /// Removes power from the attached barcode reader.
        /// </summary>
        /// <returns>Returns true if successful.</returns>
        public bool PowerOff()
        {
            if (!_compatibilityChecker.SupportsBarcodeReaderMessages)
            {
                _logger.LogMessage(MsrLogLevel.Warning, "Warning: UPP version does not support barcode scanner messages");
                return false;
            }

            if (_configurationManager.BarcodeDeviceType == BarcodeDeviceType.None)
            {
                _logger.LogMessage(MsrLogLevel.Warning, "Warning: PowerOffBarcodeReader() called when no barcode scanner is available");
                return false;
            }

            // A running scan does not stop the power-off; only a warning is logged. ScanRunning is
            // not cleared here, even when the power-off succeeds.
            if (ScanRunning)
            {
                _logger.LogMessage(MsrLogLevel.Warning, "Warning: Powering off the barcode scanner while a scan is running.");
            }

            _logger.LogMessage(MsrLogLevel.Debug4, "Powering off barcode scanner");
            BarcodeReaderSetPowerResponse resp = _commManager.SendAndReceive<BarcodeReaderSetPowerResponse>(
                BarcodeReaderSetPowerRequest.SerializeSetPowerOff(_configurationManager.DeviceEncoding),
                BarcodeReaderSetPowerResponse.Filter,
                BarcodeReaderSetPowerResponse.Parse);

            if (resp.Status == BarcodeReaderSetPowerResponse.PowerStatus.Success)
            {
                PoweredOn = false;
                return true;
            }

            // On failure PoweredOn keeps its previous value, unlike a failed PowerOn, which clears
            // it.
            _logger.LogMessage(MsrLogLevel.Warning, "Powering off barcode scanner failed: {0}", resp.Status);
            return false;
        }

        /// <summary>
        /// Starts a barcode read session.
        /// </summary>
        /// <returns>Returns true if the barcode session was successfully started.</returns>
        public bool StartScan()
        {
            if (!_compatibilityChecker.SupportsBarcodeReaderMessages)
            {
                _logger.LogMessage(MsrLogLevel.Warning, "Warning: UPP version does not support barcode scanner messages");
                return false;
            }

            if (_configurationManager.BarcodeDeviceType == BarcodeDeviceType.None)
            {
                _logger.LogMessage(MsrLogLevel.Warning, "Warning: StartBarcodeRead() called when no barcode scanner is available");
                return false;
            }

            // Scanning requires a successful PowerOn first. This relies on the local flag, not on
            // a query to the device.
            if (!PoweredOn)
            {
                _logger.LogMessage(MsrLogLevel.Error, "Error: Barcode reader is not powered on");
                return false;
            }

            _logger.LogMessage(MsrLogLevel.Debug4, "Starting barcode scan");
            BarcodeReaderStartScanResponse resp = _commManager.SendAndReceive<BarcodeReaderStartScanResponse>(
                BarcodeReaderStartScanRequest.SerializeStartScanMessage(_configurationManager.DeviceEncoding),
                BarcodeReaderStartScanResponse.Filter,
                BarcodeReaderStartScanResponse.Parse);

            if (resp.Status == BarcodeReaderStartScanResponse.ScanStatus.Success)
            {
                _logger.LogMessage(MsrLogLevel.Debug4, "Barcode scan started");
                ScanRunning = true;
                return true;
            }
            else
            {
                // A failed start leaves ScanRunning unchanged.
                _logger.LogMessage(MsrLogLevel.Error, "Error starting barcode scan: {0}", resp.Status);
                return false;
            }
        }

        /// <summary>
        /// Stops the current barcode read session.
        /// </summary>
        /// <returns>Returns true if the barcode session was successfully stopped.</returns>
        public bool StopScan()
        {
            if (!_compatibilityChecker.SupportsBarcodeReaderMessages)
            {
                _logger.LogMessage(MsrLogLevel.Warning, "Warning: UPP version does not support barcode scanner messages");
                return false;
            }

            if (_configurationManager.BarcodeDeviceType == BarcodeDeviceType.None)
            {
                _logger.LogMessage(MsrLogLevel.Warning, "Warning: StopBarcodeRead() called when no barcode scanner is available");
                return false;
            }

            // If power was lost, the stop is refused and ScanRunning stays as it was.
            if (!PoweredOn)
            {
                _logger.LogMessage(MsrLogLevel.Error, "Error: Barcode reader is not powered on");
                return false;
            }

            _logger.LogMessage(MsrLogLevel.Debug4, "Stopping barcode scan");
            // Stop uses the same response type and filter as start; only the serialized request
            // differs.
            BarcodeReaderStartScanResponse resp = _commManager.SendAndReceive<BarcodeReaderStartScanResponse>(
                BarcodeReaderStartScanRequest.SerializeStopScanMessage(_configurationManager.DeviceEncoding),
                BarcodeReaderStartScanResponse.Filter,
                BarcodeReaderStartScanResponse.Parse);

            if (resp.Status == BarcodeReaderStartScanResponse.ScanStatus.Success)
            {
                ScanRunning = false;
                return true;
            }
            else
            {
                _logger.LogMessage(MsrLogLevel.Error, "Error stopping barcode scan: {0}", resp.Status);
                return false;
            }
        }
    }
}
