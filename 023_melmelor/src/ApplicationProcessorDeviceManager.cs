namespace melmelor
{
    /// <summary>
    /// Singleton manager for the reader built into the tablet (the application processor); it has
    /// no keypad or display controls of its own.
    /// </summary>
    class ApplicationProcessorDeviceManager : LandiReader
    {
        private static DeviceManager devMgr;
        private ApplicationProcessorDeviceManager()
        {

        }

        public static DeviceManager getInstance()
        {
            if (devMgr == null)
                devMgr = new ApplicationProcessorDeviceManager();
            return devMgr;
        }
        public override DeviceType? getType()
        {
            return DeviceType.APPLICATION_PROCESSOR;
        }
    }
}
