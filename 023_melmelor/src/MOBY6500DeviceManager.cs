/*
 * Single MOBY6500 manager, built on the first getInstance call and returned from then on. getType
 * names the model, and the keypad and display controls are each created once and cached in
 * inherited fields.
 */
namespace melmelor
{
    class MOBY6500DeviceManager : LandiReader
    {

        private static DeviceManager devMgr;

        /// <summary>
        /// Private, so getInstance is the only way to obtain the manager.
        /// </summary>
        private MOBY6500DeviceManager()
        {
        }

        public static DeviceManager getInstance()
        {
            if (devMgr == null)
                devMgr = new MOBY6500DeviceManager();
            return devMgr;
        }


        public override DeviceType? getType()
        {
            return DeviceType.MOBY6500;
        }

        public override KeyPadControl getKeyPadControl()
        {
            if (m_KeyPadControl == null)
            {
                m_KeyPadControl = new MOBY6500KeyPadControl();
            }
            return m_KeyPadControl;
        }

        public override DisplayControl getDisplayControl()
        {

            if (m_DisplayControl == null)
            {
                m_DisplayControl = new MOBY6500DisplayControl();
            }

            return m_DisplayControl;
        }
    }

}
