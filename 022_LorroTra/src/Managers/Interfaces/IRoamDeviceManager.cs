using LorroTra.Handlers;
using LorroTra.Managers.Interfaces;
using melmelor;
using DeviceStatusHandler = LorroTra.Handlers.DeviceStatusHandler;
using ProgressHandler = LorroTra.Handlers.ProgressHandler;

namespace LorroTra.Managers.Interfaces
{
    /// <summary>
    /// Declares a device's lifecycle: registering status and progress handlers, initializing and
    /// disconnecting a Device, reporting its type, and handing out the transaction and
    /// configuration managers as concrete classes. Each Register method is paired with an
    /// UnRegister method.
    /// </summary>
    public interface IRoamDeviceManager
    {
        void RegisterDeviceStatusHandler(DeviceStatusHandler deviceStatusHandler);
        void RegisterProgressHandler(ProgressHandler progressHandler);
        void InitializeDevice(Device device);
        RoamTransactionManager GetTransactionManager();
        RoamConfigurationManager GetConfigurationManager();
        DeviceType? GetDeviceType();
        void DisconnectDevice(Device device);
        void UnRegisterDeviceStatusHandler(DeviceStatusHandler deviceStatusHandler);
        void UnRegisterProgressHandler(ProgressHandler progressHandler);
    }
}
