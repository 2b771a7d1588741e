/*
 * A device factory returns a method that builds a driver from creation parameters, given those
 * parameters and a logger.
 */
using MsrLib.Logging;

namespace MsrLib {
    public interface IMsrDeviceFactory {
        MsrDeviceFactoryMethod GetFactoryMethod(MsrDeviceCreateParams createParams, IMsrLogger logger);
    }

    public delegate IMsrDeviceDriver MsrDeviceFactoryMethod(MsrDeviceCreateParams cp);
}
