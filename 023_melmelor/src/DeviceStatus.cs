/*
 * Outcome of opening a device: success, failure or Unknown.
 */
namespace melmelor
{
    public enum DeviceStatus
    {
        OPEN_DEVICE_SUCCESS,
        OPEN_DEVICE_FAILED,
        Unknown
    }
}
