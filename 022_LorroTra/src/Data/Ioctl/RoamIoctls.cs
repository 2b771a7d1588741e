namespace LorroTra.Data.Ioctl
{
    /// <summary>
    /// Control codes passed to the reader driver's ioctl calls.
    /// </summary>
    public class RoamIoctls
    {
        /// <summary>
        /// Control code to update settings in the EMV devices.
        /// </summary>
        public const int IOCTL_ROAM_UPDATE_EMV_SETTINGS = 0x01C10052;

        /// <summary>
        /// Control code to write a file to the device.
        /// </summary>
        public const int IOCTL_ROAM_WRITE_FILE = 0x01C1000A;

        /// <summary>
        /// Control code to send raw command bytes to the device.
        /// </summary>
        public const int IOCTL_ROAM_RAW_COMMAND = 0x01C1002E;

        /// <summary>
        /// Control code for a reader beep command.
        /// </summary>
        public const int IOCTL_ROAM_WRITE_BEEP = 0x01C1002A;
    }
}
