using System;

namespace MsrLib.Bluetooth
{
    /// <summary>
    /// Keeps one Bluetooth reader at a fixed address connected over the Serial Port Profile.
    /// </summary>
    public sealed class BluetoothSppDeviceEnumerator : IMsrDeviceEnumerator
    {
        /// <summary>The Serial Port Profile's service class id.</summary>
        private static readonly Guid SerialPortService = new Guid("00001101-0000-1000-8000-00805F9B34FB");

        private readonly IMsrDeviceEnumerator _enumerator;

        public BluetoothSppDeviceEnumerator(string address, string deviceType)
        {
            _enumerator = new BluetoothGenericDeviceEnumerator(address, SerialPortService, deviceType);
        }

        public void SetCallbackObject(IMsrDeviceEnumeratorCallbacks callbacks) { _enumerator.SetCallbackObject(callbacks); }

        public void Start() { _enumerator.Start(); }

        public EnumeratedDeviceCollection FindDevices(bool manuallyTriggered) { return _enumerator.FindDevices(manuallyTriggered); }

        public void Stop() { _enumerator.Stop(); }

        public override string ToString() { return _enumerator.ToString(); }
    }
}
