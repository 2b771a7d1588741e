/*
 * Defines the PAL command codes, how a command's changes take effect on the device, and the
 * package type names.
 */
namespace Atlas.PalEngine
{
    public enum CommandActivationMethod
    {
        None = 0,
        CycleOffline = 1,
        Reboot = 2,
    }

    /// <summary>
    /// The values are explicit and not contiguous (the validate commands use 91, 97 and 99), so
    /// each command is defined by its number, not by its position.
    /// </summary>
    public enum CommandClass
    {
        Nop = 0,
        FileWrite = 1,
        Apply = 2,
        BeginDeviceCheck = 3,
        EndDeviceCheck = 4,
        AllowDevice = 5,
        RejectDevice = 6,
        DevicePackageWrite = 7,
        RebootDevice = 8,
        ConfigWrite = 9,
        ValidateFile = 91,
        ValidateVersion = 97,
        ValidateConfig = 99,
    }

    /// <summary>
    /// The spelling of each string is the identifier itself, so it must be kept exactly as written.
    /// </summary>
    public static class PalPackageType
    {
        public const string FIRMWARE = "firmware";
        public const string BASECONFIG = "baseconfig";
        public const string FORM = "forms";
        public const string ADS = "ads";
        public const string EMV = "emv";
        public const string CONFIG = "config";
        public const string WHITELIST = "whtelist";
    }
}
