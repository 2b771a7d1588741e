/*
 * Camera support states; the zero default is StatusNotSupportedByDevice.
 */
namespace RbaLib.Upp.Barcode
{
    internal enum CameraSupportStatus
    {
        StatusNotSupportedByDevice,
        NoCameraInstalled,
        CameraInstalled,
    }
}
