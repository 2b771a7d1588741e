/*
 * Device manager for the RP45 USB reader: a LandiReader subtype held as one lazily created
 * instance, whose keypad and display controls are created on first request and kept for reuse.
 */
namespace melmelor
{
    class RP45USBDeviceManager : LandiReader
    {
        private static DeviceManager devMgr;
        private RP45USBDeviceManager()
        {

        }
        public static DeviceManager getInstance()
        {
            if (devMgr == null)
                devMgr = new RP45USBDeviceManager();
            return devMgr;
        }
        public override DeviceType? getType()
        {
            return DeviceType.RP45USB;
        }

        /// <summary>
        /// Caches the control in the inherited m_KeyPadControl field, so every later call returns
        /// that same object.
        /// </summary>
        public override KeyPadControl getKeyPadControl()
        {
            if (m_KeyPadControl == null)
            {
                m_KeyPadControl = new RP45USBKeyPadControl();
            }
            return m_KeyPadControl;
        }

        public override DisplayControl getDisplayControl()
        {
            if (m_DisplayControl == null)
            {
                m_DisplayControl = new RP45USBDisplayControl();
            }
            return m_DisplayControl;

        }
    }
}
