using System;
using MsrLib;

namespace RbaLib.Upp
{
    /// <summary>
    /// The Interac session keys of a UPP device. The PIN key goes to the device through the
    /// "03." set session key request; the MAC key is kept here and handed to the device's "80."
    /// MAC calculation with each block, so both reach the device through the callbacks the driver
    /// gives.
    /// </summary>
    internal class UppInteracSessionKeyManager : SessionKeyManager
    {
        private readonly UppMsrDevice _device;
        private readonly Action<string> _loadPinKey;
        private readonly Func<byte[], string, string> _calculateMac;
        private readonly Action<MsrOperationEventFields> _terminatePayment;

        /// <summary>The MAC session key of the last key exchange, as the host sent it.</summary>
        public string MacSessionKey { get; private set; }

        public UppInteracSessionKeyManager(UppMsrDevice device,
                                           Action<string> loadPinKey,
                                           Func<byte[], string, string> calculateMac,
                                           Action<MsrOperationEventFields> terminatePayment)
        {
            _device = device ?? throw new ArgumentNullException("device");
            _loadPinKey = loadPinKey ?? throw new ArgumentNullException("loadPinKey");
            _calculateMac = calculateMac ?? throw new ArgumentNullException("calculateMac");
            _terminatePayment = terminatePayment ?? throw new ArgumentNullException("terminatePayment");
        }

        protected override IMsrDeviceDriver Device
        {
            get { return _device; }
        }

        protected override void LoadWorkingKey(SessionKeyType keyType, string keyData)
        {
            switch (keyType)
            {
                case SessionKeyType.PinKey:
                    _loadPinKey(keyData);
                    break;

                case SessionKeyType.MacKey:
                    MacSessionKey = keyData;
                    break;
            }
        }

        protected override string VerifyMac(byte[] data, string mac)
        {
            string calculated = CalculateMac(data);
            if (mac != null && mac.StartsWith(calculated, StringComparison.OrdinalIgnoreCase))
                return null;

            return "mismatch";
        }

        protected override string CalculateMac(byte[] data)
        {
            return _calculateMac(data, MacSessionKey);
        }

        protected override void TerminatePayment(MsrOperationEventFields eventData)
        {
            _terminatePayment(eventData);
        }
    }
}
