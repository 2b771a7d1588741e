/*
 * Wraps the library's DeviceManager for IRoamDeviceManager, forwarding each call and handing out
 * new LorroTra wrappers around its transaction and configuration managers on request.
 */
using LorroTra.Handlers;
using LorroTra.Managers.Interfaces;
using melmelor;
using System.Collections.Generic;
using DeviceStatusHandler = LorroTra.Handlers.DeviceStatusHandler;
using ProgressHandler = LorroTra.Handlers.ProgressHandler;

namespace LorroTra.Managers
{
    public class RoamDeviceManager : IRoamDeviceManager
    {
        private readonly DeviceManager _devMgr;
                
        public RoamDeviceManager(DeviceManager devMgr)
        {
            _devMgr = devMgr; 
        }

        public DeviceStatus? IsReady()
        {
            return _devMgr.isReady();
        }

        /// <summary>
        /// Through the using alias this takes the LorroTra DeviceStatusHandler, whose onConnected
        /// sets the wait signal that a connect can block on.
        /// </summary>
        public void RegisterDeviceStatusHandler( DeviceStatusHandler deviceStatusHandler)
        {
            _devMgr.registerDeviceStatusHandler(deviceStatusHandler);
        }

        public void RegisterProgressHandler(ProgressHandler progressHandler)
        {
            _devMgr.registerProgressHandler(progressHandler);
        }

        /// <summary>
        /// Disconnects first, with both extra arguments null, and only then initializes, so these
        /// two library calls always run in this order.
        /// </summary>
        public void InitializeDevice(Device device)
        {
            _devMgr.disconnectDevice(device, null, null);
            _devMgr.InitializeDevice(device);
        }

        /// <summary>
        /// Each call builds a new wrapper around what the library returns; the wrappers hold no
        /// state of their own, so separate instances behave alike.
        /// </summary>
        public RoamTransactionManager GetTransactionManager()
        {
            return new RoamTransactionManager(_devMgr.getTransactionManager());
        }

        public RoamConfigurationManager GetConfigurationManager()
        {
            return new RoamConfigurationManager(_devMgr.getConfigurationManager());
        }

        public DeviceType? GetDeviceType()
        {
            return _devMgr.getType();
        }

        public void DisconnectDevice(Device device)
        {
            _devMgr.disconnectDevice(device, null, null);
        }

        public void UnRegisterDeviceStatusHandler(DeviceStatusHandler deviceStatusHandler)
        {
            _devMgr.unRegisterDeviceStatusHandler(deviceStatusHandler);
        }

        public void UnRegisterProgressHandler(ProgressHandler progressHandler)
        {
            _devMgr.unRegisterProgressHandler(progressHandler);
        }

        /// <summary>
        /// Discoveries go to the listener; a DeviceSearchListener sets its signal on the first
        /// named device, not on discovery completion.
        /// </summary>
        public void SearchDevices(List<CommunicationType> commTypes, SearchListener searchListener)
        {
            _devMgr.searchDevices(commTypes, searchListener);
        }

        public void EnableFirmwareUpdateMode(ConfigurationResponseHandler configurationResponseHandler)
        {
            _devMgr.enableFirmwareUpdateMode(configurationResponseHandler);
        }

        /// <summary>
        /// Progress and completion arrive on the callback; a DownloadHandler sets its signal only
        /// in onDownloadComplete, so a download error leaves a waiter to time out.
        /// </summary>
        public void UpdateFirmware(string path, IDownloadCallback downloadCallback, bool smartUpdate, ReaderVersionInfo readerInfo, bool repackageOnly)
        {
            _devMgr.UpdateFirmware(path, downloadCallback, smartUpdate, readerInfo, repackageOnly);
        }
    }
}
