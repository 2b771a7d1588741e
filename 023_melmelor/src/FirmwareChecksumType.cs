/*
 * Firmware parts whose checksum getFirmwareChecksumInfo can request.
 */
namespace melmelor
{
    public enum FirmwareChecksumType
    {
        StaticSoftware,
        DynamicConfiguration
    }
}
