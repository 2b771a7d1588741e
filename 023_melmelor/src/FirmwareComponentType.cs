/*
 * Firmware parts for getFirmwareVersion and setFirmwareVersion, including Overall.
 */
namespace melmelor
{
    public enum FirmwareComponentType
    {
        Overall,
        StaticSoftware,
        DynamicConfiguration
    }
}
