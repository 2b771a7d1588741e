/*
 * Device manager for the RP750x reader: a LandiReader subtype kept as one lazily created instance,
 * whose keypad and display controls are created on first request and then reused.
 */
namespace melmelor
{
    class RP750XDeviceManager : LandiReader
    {
        private static DeviceManager devMgr;
        private RP750XDeviceManager()
        {

        }
        public static DeviceManager getInstance()
        {
            if (devMgr == null)
                devMgr = new RP750XDeviceManager();
            return devMgr;
        }
        public override DeviceType? getType()
        {
            return DeviceType.RP750x;
        }

        /// <summary>
        /// Caches the control in the inherited m_KeyPadControl field, so repeated calls hand back
        /// the same object.
        /// </summary>
        public override KeyPadControl getKeyPadControl()
        {
            if (m_KeyPadControl == null)
            {
                m_KeyPadControl = new RP750xKeyPadControl();
            }
            return m_KeyPadControl;
        }

        public override DisplayControl getDisplayControl()
        {
            if (m_DisplayControl == null)
            {
                m_DisplayControl = new RP750xDisplayControl();
            }
            return m_DisplayControl;

        }
    }
}
