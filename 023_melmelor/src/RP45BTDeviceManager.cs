/*
 * Device manager for the RP45 Bluetooth reader: a LandiReader subtype kept as one lazily created
 * instance, whose keypad and display controls are built on first request and then reused.
 */
namespace melmelor
{
    class RP45BTDeviceManager : LandiReader
    {
        private static DeviceManager devMgr;
        private RP45BTDeviceManager()
        {

        }
        public static DeviceManager getInstance()
        {
            if (devMgr == null)
                devMgr = new RP45BTDeviceManager();
            return devMgr;
        }
        public override DeviceType? getType()
        {
            return DeviceType.RP45BT;
        }

        /// <summary>
        /// Stores the control in the inherited m_KeyPadControl field, so later calls return the
        /// same object.
        /// </summary>
        public override KeyPadControl getKeyPadControl()
        {
            if (m_KeyPadControl == null)
            {
                m_KeyPadControl = new RP45BTKeyPadControl();
            }
            return m_KeyPadControl;
        }

        public override DisplayControl getDisplayControl()
        {
            if (m_DisplayControl == null)
            {
                m_DisplayControl = new RP45BTDisplayControl();
            }
            return m_DisplayControl;

        }
    }
}
