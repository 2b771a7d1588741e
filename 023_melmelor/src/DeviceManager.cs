/*
 * Bridges the native RUANative.dll driver to managed callers. Each public operation wraps the
 * caller's listener in a delegate or proxy object and passes it to a native export. Most calls run
 * inside Task.Run, so the method returns before the native call finishes and results arrive later
 * through the callbacks. Connection, disconnection and error callbacks land in private methods
 * that raise protected events, and registerDeviceStatusHandler subscribes wrapper objects to those
 * events. Progress fans out the same way: one native registration per instance feeds
 * onProgressCallbackEvent. Subclasses supply the configuration, transaction, firmware, keypad and
 * display parts.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace melmelor
{
    public abstract class DeviceManager
    {
        #region Native Methods & Callbacks

        /// <summary>
        /// Each delegate type marked UnmanagedFunctionPointer can be marshalled to native code as a
        /// stdcall function pointer. IntPtr parameters arrive as raw native pointers that the
        /// receiver must read itself, while string parameters are converted by the marshaller.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void onProgressHandlerDel(ProgressMessage msg, IntPtr additionalMsg);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void onConnectedCallbackDel();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void onErrorCallbackDel(IntPtr msg);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        protected delegate void onPairSucceededCallbackDel();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        protected delegate void onPairFailedCallbackDel();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        protected delegate void onLEDPairSequenceConfirmationCallbackDel(IntPtr sequencesString);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        protected delegate void onPairCancelledCallbackDel();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void onDisConnectedCallbackDel();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void onProgressCallbackDel(ProgressMessage progressMsg, String additionalMsg);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void onResponseCallbackDel(IntPtr responseMap, int mapSize);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void DeviceDiscoveredCallbackDel(string deviceName, string deviceAddress, CommunicationType commType);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void DiscCompleteCallbackDel();

        /// <summary>
        /// Every native export takes its callbacks as marshalled delegates. The caller must keep
        /// each delegate reachable for as long as the driver may call it, because the function
        /// pointer handed over does not by itself keep the managed delegate alive.
        /// </summary>
        [DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
        protected static extern int nativeSearchDevicesAll(DeviceDiscoveredCallbackDel cbFunction, DiscCompleteCallbackDel cbFunction1);

        /// <summary>
        /// commTypesList carries CommunicationType values as integers packed into IntPtr slots, and
        /// commTypeSize gives how many slots are filled.
        /// </summary>
        [DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
        protected static extern int nativeSearchDevices(IntPtr[] commTypesList, int commTypeSize, DeviceDiscoveredCallbackDel cbFunction, DiscCompleteCallbackDel cbFunction1);

        [DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
        protected static extern void nativeActivateDevice(string deviceName, string deviceAddress, CommunicationType commType, onConnectedCallbackDel onConnectedCallback, onErrorCallbackDel onErrorCallback);

        [DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
        protected static extern void nativeActivateDeviceWithPairingListener(string deviceName, string deviceAddress, CommunicationType commType, onConnectedCallbackDel onConnectedCallback, onErrorCallbackDel onErrorCallback, onPairSucceededCallbackDel onPairSucceedCallback, onPairFailedCallbackDel onPairFailedCallback, onLEDPairSequenceConfirmationCallbackDel onLEDPairSequenceConfirmationCallback, onPairCancelledCallbackDel onPairCancelledCallback);

        [DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
        protected static extern void nativeDisconnectDevice(string deviceName, string deviceAddress, CommunicationType commType, onDisConnectedCallbackDel onDisconnectedCallback);

        [DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
        protected static extern void nativeDisconnectDeviceWithError(string deviceName, string deviceAddress, CommunicationType commType, onDisConnectedCallbackDel onDisconnectedCallback, onErrorCallbackDel onErrorCallback);

        [DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
        protected static extern void nativeGetBatteryStatus(onProgressCallbackDel cbFunction, onResponseCallbackDel cbFunction1);

        [DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
        protected static extern void nativeGetBatteryLevelWithChargingStatus(onProgressCallbackDel cbFunction, onResponseCallbackDel cbFunction1);

        [DllImport("RUANative.dll", CallingConvention = CallingConvention.StdCall)]
        protected static extern int nativeRegisterProgressHandler(onProgressHandlerDel onProgressHandler);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void onDownloadProgressCallbackDel(int current, int total);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void onDownloadErrorCallbackDel(int error);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void onDownloadCompleteCallbackDel();

        protected static DownloadCallback nativeDownloadCallbackStatic = null;
        protected static onDownloadProgressCallbackDel onDownloadProgressCallbackDelStatic = null;
        protected static onDownloadErrorCallbackDel onDownloadErrorCallbackDelStatic = null;
        protected static onDownloadCompleteCallbackDel onDownloadCompleteCallbackDelStatic = null;

        #endregion

        #region Abstract Class Properties & Methods
        protected KeyPadControl m_KeyPadControl;
        protected DisplayControl m_DisplayControl;

        /// <summary>
        /// Each subclass supplies its own configuration, transaction, firmware, readiness, keypad
        /// and display handling; the connection and callback plumbing below is shared.
        /// </summary>
        public abstract ConfigurationManager getConfigurationManager();

        public abstract TransactionManager getTransactionManager();

        public abstract DeviceType? getType();

        public abstract void enableFirmwareUpdateMode(DeviceResponseHandler devResp);

        public abstract void UpdateFirmware(String path, IDownloadCallback downloadCB, bool bSmartUpdate, ReaderVersionInfo readerInfo, bool bRepackageOnly);

        public abstract void cancelFirmwareUpdate();

        public abstract DeviceStatus? isReady();

        public abstract KeyPadControl getKeyPadControl();

        public abstract DisplayControl getDisplayControl();

        #endregion
        /// <summary>
        /// The del fields hold the callbacks passed to native code; a second connect
        /// or disconnect overwrites them, so only the latest set is kept alive.
        /// </summary>
        private onConnectedCallbackDel delConnected;
        private onErrorCallbackDel delConnectError;
        private NativePairingListener cbObj;
        private onPairSucceededCallbackDel delPairSucceeded;
        private onPairFailedCallbackDel delPairFailed;
        private onLEDPairSequenceConfirmationCallbackDel delLEDPairSequenceConfirmation;
        private onPairCancelledCallbackDel delPairCancelled;
        private onDisConnectedCallbackDel delDisconnected;
        private onErrorCallbackDel delOnError;
        /// <summary>
        /// Both handler lists are static, so every DeviceManager instance shares them, while the
        /// events their wrappers subscribe to belong to the instance whose register method was
        /// called.
        /// </summary>
        private static List<nativeDeviceStatusHandler> registeredNativeCallbackHandlers = new List<nativeDeviceStatusHandler>();
        private static List<nativeProgressHandler> registeredProgressHandlers = new List<nativeProgressHandler>();

        /// <summary>
        /// Raised by setDeviceStatusConnected, setDeviceStatusDisconnected, setDeviceStatusError
        /// and raiseProgressEvent when the driver calls back; the register methods add their
        /// wrapper delegates here.
        /// </summary>
        protected event onConnectedCallbackDel onConnectedCallbackEvent;
        protected event onDisConnectedCallbackDel onDisConnectedCallbackEvent;
        protected event onErrorCallbackDel onErrorCallbackEvent;
        protected event onProgressHandlerDel onProgressCallbackEvent;

        /// <summary>
        /// Counts progress handlers registered through this instance; only the step from zero to
        /// one triggers the native registration.
        /// </summary>
        int progressHandlerCount = 0;

        /// <summary>
        /// The delegate handed to the driver for progress; it raises onProgressCallbackEvent.
        /// </summary>
        private onProgressHandlerDel nativeProgressDel;

        /// <summary>
        /// Attach wraps devResp in a proxy whose two delegates receive progress reports and the
        /// final response map. The native call runs on the thread pool, so this method returns at
        /// once and the task t is never awaited.
        /// </summary>
        public void getBatteryStatus(DeviceResponseHandler devResp)
        {
            var proxy = nativeDeviceResponseHandler.Attach(devResp);
            var t = Task.Run(() => nativeGetBatteryStatus(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
        }

        /// <summary>
        /// Same flow as getBatteryStatus, but uses the export that also reports charging status.
        /// </summary>
        public void getBatteryLevelWithChargingStatus(DeviceResponseHandler devResp)
        {
            var proxy = nativeDeviceResponseHandler.Attach(devResp);
            var t = Task.Run(() => nativeGetBatteryLevelWithChargingStatus(proxy.onProgressCallbackDel, proxy.onResponseCallbackDel));
        }

        /// <summary>
        /// Searches every communication type; discovered devices and the completion signal reach
        /// searchListener through the attached proxy's two delegates.
        /// </summary>
        public void searchDevices(SearchListener searchListener)
        {
            var cbObj = nativeSearchListener.Attach(searchListener);
            
            var t = Task.Run(() => nativeSearchDevicesAll(cbObj.delDeviceDiscovered, cbObj.delDiscComplete));
        }

        public void searchDevices(List<CommunicationType> commTypes, SearchListener searchListener)
        {
            var cbObj = nativeSearchListener.Attach(searchListener);
            // Each CommunicationType's integer value is stored directly in an IntPtr slot, not as
            // a pointer. For a list of two types the array has two slots and commTypes.Count
            // passes 2. commTypes must be non-null, since its Count is read to size the array.
            IntPtr[] s_array = new IntPtr[commTypes.Count];
            int i = 0;
            foreach (CommunicationType entry in commTypes)
            {
                s_array[i] = new IntPtr((int)entry);
                i++;
            }

            var t = Task.Run(() => { nativeSearchDevices(s_array, commTypes.Count, cbObj.delDeviceDiscovered, cbObj.delDiscComplete); });
        }

        /// <summary>
        /// Starts a connection without pairing. delConnected and delConnectError route the driver's
        /// result into setDeviceStatusConnected or setDeviceStatusError, which raise the status
        /// events. Each call replaces both fields, and the device getters run inside the task after
        /// this method has returned.
        /// </summary>
        public void InitializeDevice(Device device) {
          delConnected = new onConnectedCallbackDel(setDeviceStatusConnected);
          delConnectError = new onErrorCallbackDel(setDeviceStatusError);
          var t = Task.Run(() => nativeActivateDevice(device.getDeviceName(), device.getDeviceAddress(), device.getCommunicationType(), delConnected, delConnectError));
        }

        /// <summary>
        /// Works like InitializeDevice but also passes four pairing callbacks, each bound to a
        /// NativePairingListener that forwards to pairingListener. All six delegates and cbObj stay
        /// in fields until setDeviceStatusError or setDeviceStatusDisconnected clears them, or
        /// until the next connect replaces them.
        /// </summary>
        public void InitializeDeviceWithPairingListener(Device device, PairingListener pairingListener) {
          delConnected = new onConnectedCallbackDel(setDeviceStatusConnected);
          delConnectError = new onErrorCallbackDel(setDeviceStatusError);
          // The pairing callbacks are bound to cbObj, so cbObj must stay reachable as long as
          // delPairSucceeded to delPairCancelled are.
          cbObj = new NativePairingListener(pairingListener);
          delPairSucceeded = new onPairSucceededCallbackDel(cbObj.onNativePairSucceeded);
          delPairFailed = new onPairFailedCallbackDel(cbObj.onNativePairFailed);
          delLEDPairSequenceConfirmation = new onLEDPairSequenceConfirmationCallbackDel(cbObj.onNativeLEDPairSequenceConfirmation);
          delPairCancelled = new onPairCancelledCallbackDel(cbObj.onNativePairCancelled);

          var t = Task.Run(() => nativeActivateDeviceWithPairingListener(device.getDeviceName(), device.getDeviceAddress(), device.getCommunicationType(), delConnected, delConnectError, delPairSucceeded, delPairFailed, delLEDPairSequenceConfirmation, delPairCancelled));
        }

        /// <summary>
        /// Calls the driver directly rather than through Task.Run, so it blocks for as long as the
        /// native export does. On success the wrapper first runs setDeviceStatusDisconnected, which
        /// raises onDisConnectedCallbackEvent and clears the stored delegates, and only then calls
        /// onDisconnected. A native error only calls onError and ignores its message; it neither
        /// raises onErrorCallbackEvent nor clears the fields.
        /// </summary>
        public void disconnectDevice(Device device, Action onDisconnected = null, Action onError = null)
        {
            delDisconnected = new onDisConnectedCallbackDel(
                () =>
                {
                    setDeviceStatusDisconnected();
                    onDisconnected?.Invoke();
                }
            );
            delOnError = new onErrorCallbackDel((IntPtr msg) => { onError?.Invoke(); });
            nativeDisconnectDeviceWithError(device.getDeviceName(), device.getDeviceAddress(), device.getCommunicationType(), delDisconnected, delOnError);
        }

        private void setDeviceStatusConnected() {
            onConnectedCallbackEvent?.Invoke();
        }

        /// <summary>
        /// Target of nativeProgressDel: it forwards each native progress report, with its raw
        /// additionalMsg pointer, to every subscriber of onProgressCallbackEvent.
        /// </summary>
        private void raiseProgressEvent(ProgressMessage msg, IntPtr additionalMsg)
        {
            onProgressCallbackEvent?.Invoke(msg, additionalMsg);
        }

        /// <summary>
        /// Reached only through delConnectError from the two connect methods. The event is raised
        /// first, so handlers run while the delegates are still held, and only then are all stored
        /// callback references dropped.
        /// </summary>
        private void setDeviceStatusError(IntPtr msg)
        {
            onErrorCallbackEvent?.Invoke(msg);

            //de-register all callback to prevent crash    
            delConnected = null;
            delConnectError = null;
            cbObj = null;
            delPairSucceeded = null;
            delPairFailed = null;
            delLEDPairSequenceConfirmation = null;
            delPairCancelled = null;
            delDisconnected = null;
            delOnError = null;
        }

        /// <summary>
        /// Reached only through the delDisconnected wrapper built in disconnectDevice; that
        /// wrapper, already running, goes on to call onDisconnected after this returns.
        /// </summary>
        private void setDeviceStatusDisconnected()
        {
            onDisConnectedCallbackEvent?.Invoke();

            //de-register all callback to prevent crash     
            delConnected = null;
            delConnectError = null;
            cbObj = null;
            delPairSucceeded = null;
            delPairFailed = null;
            delLEDPairSequenceConfirmation = null;
            delPairCancelled = null;
            delDisconnected = null;
            delOnError = null;
        }

        /// <summary>
        /// Returns the shared static list itself rather than a copy, so changes callers make to it
        /// affect later unregister lookups.
        /// </summary>
        public static List<nativeDeviceStatusHandler> getNativeDevicestatusHandlerList()
        {
            return registeredNativeCallbackHandlers;
        }

        /// <summary>
        /// Wraps the handler in a nativeDeviceStatusHandler whose three delegates subscribe to this
        /// instance's events. The wrapper is kept in the list so unregister can remove the same
        /// delegate instances. Registering the same handler twice adds two wrappers, and each
        /// unregister call removes one of them.
        /// </summary>
        public void registerDeviceStatusHandler(DeviceStatusHandler deviceStatusHandler)
        {
            var nativeDevStatHandlerObj = new nativeDeviceStatusHandler(deviceStatusHandler);
            onDisConnectedCallbackEvent += nativeDevStatHandlerObj.delDisconnected;
            onConnectedCallbackEvent += nativeDevStatHandlerObj.delConnected;
            onErrorCallbackEvent += nativeDevStatHandlerObj.delError;
            registeredNativeCallbackHandlers.Add(nativeDevStatHandlerObj);
        }

        public void unRegisterDeviceStatusHandler(DeviceStatusHandler deviceStatusHandler)
        {
            // Matches by Equals on the wrapped handler and acts only on the first match. The break
            // is needed because removing from the list while its foreach continues would throw
            // InvalidOperationException. An unknown handler changes nothing.
            foreach (nativeDeviceStatusHandler nativeDevStatHandlerObj in registeredNativeCallbackHandlers)
            {
                if (nativeDevStatHandlerObj.getDevStatHandlerObject().Equals(deviceStatusHandler))
                {
                    onDisConnectedCallbackEvent -= nativeDevStatHandlerObj.delDisconnected;
                    onConnectedCallbackEvent -= nativeDevStatHandlerObj.delConnected;
                    onErrorCallbackEvent -= nativeDevStatHandlerObj.delError;
                    registeredNativeCallbackHandlers.Remove(nativeDevStatHandlerObj);
                    break;
                }
            }
        }

        /// <summary>
        /// Example: registering A at count 0 hands nativeProgressDel to the driver and sets the
        /// count to 1. Registering B then only subscribes and raises the count to 2.
        /// </summary>
        public void registerProgressHandler(ProgressHandler progressHandler)
        {
            var nativeProgHandlerObj = new nativeProgressHandler(progressHandler);
            onProgressCallbackEvent += nativeProgHandlerObj.delProgress;
            registeredProgressHandlers.Add(nativeProgHandlerObj);

            // One shared delegate goes to the driver; it raises onProgressCallbackEvent so every
            // registered handler is reached.
            if (progressHandlerCount == 0)
            {
                // Created once per instance and reused afterwards, so every native registration
                // hands over the same delegate, and this field keeps it reachable.
                if (nativeProgressDel == null)
                    nativeProgressDel = raiseProgressEvent;
                nativeRegisterProgressHandler(nativeProgressDel);
            }

            progressHandlerCount++;
        }

        /// <summary>
        /// Uses the same first-match search and break as unRegisterDeviceStatusHandler. The count
        /// drops only when a wrapper was found and removed, and no native call is made here.
        /// </summary>
        public void unRegisterProgressHandler(ProgressHandler progressHandler)
        {
            foreach (nativeProgressHandler nativeProgHandlerObj in registeredProgressHandlers)
            {
                if (nativeProgHandlerObj.getProgressHandlerObject().Equals(progressHandler))
                {
                    // The driver keeps the shared delegate; the count can reach zero again,
                    // causing a new native registration on the next add.
                    onProgressCallbackEvent -= nativeProgHandlerObj.delProgress;
                    registeredProgressHandlers.Remove(nativeProgHandlerObj);
                    progressHandlerCount--;
                    break;
                }
            }
        }
    }
}
