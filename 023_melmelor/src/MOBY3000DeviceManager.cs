/*
 * Single MOBY3000 manager, built on the first getInstance call and returned from then on. getType
 * names the model, and the keypad and display controls are each created once and cached in
 * inherited fields.
 */
namespace melmelor
{
    class MOBY3000DeviceManager : LandiReader
    {

        private static DeviceManager devMgr;

        /// <summary>
        /// Private, so getInstance is the only way to obtain the manager.
        /// </summary>
        private MOBY3000DeviceManager()
        {
        }

        public static DeviceManager getInstance()
        {
            if (devMgr == null)
                devMgr = new MOBY3000DeviceManager();
            return devMgr;
        }

         public override DeviceType? getType()
        {
            return DeviceType.MOBY3000;
        }

        public override KeyPadControl getKeyPadControl()
        {
            if (m_KeyPadControl == null)
            {
                m_KeyPadControl = new MOBY3000KeyPadControl();
            }
            return m_KeyPadControl;
        }

        public override DisplayControl getDisplayControl()
        {

            if (m_DisplayControl == null)
            {
                m_DisplayControl = new MOBY3000DisplayControl();
            }

            return m_DisplayControl;
        }
    }

}
