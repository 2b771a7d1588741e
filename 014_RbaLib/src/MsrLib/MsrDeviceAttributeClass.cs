/*
 * Categories of device attributes, numbered from 1.
 */
namespace MsrLib {
    public enum MsrDeviceAttributeClass {
        Device = 1,
        Configuration = 2,
        Status = 3,
        Diagnostics = 4,
    }
}
