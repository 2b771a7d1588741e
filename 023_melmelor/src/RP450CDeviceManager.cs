/*
 * Device manager for the RP450c reader: a LandiReader subtype kept as one lazily created instance,
 * whose keypad and display controls are also created on first request and then reused.
 */
namespace melmelor
{
    class RP450CDeviceManager : LandiReader
    {
        private static DeviceManager devMgr;
        private RP450CDeviceManager()
        {

        }
        public static DeviceManager getInstance()
        {
            if (devMgr == null)
                devMgr = new RP450CDeviceManager();
            return devMgr;
        }
        public override DeviceType? getType()
        {
            return DeviceType.RP450c;
        }

        /// <summary>
        /// Caches the control in the inherited m_KeyPadControl field, so repeated calls return the
        /// same object.
        /// </summary>
        public override KeyPadControl getKeyPadControl()
        {
            if (m_KeyPadControl == null)
            {
                m_KeyPadControl = new RP450CKeyPadControl();
            }
            return m_KeyPadControl;
        }

        public override DisplayControl getDisplayControl()
        {
            if (m_DisplayControl == null)
            {
                m_DisplayControl = new RP450CDisplayControl();
            }
            return m_DisplayControl;

        }
    }
}
