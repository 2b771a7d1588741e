using System;
using System.Runtime.InteropServices;



namespace melmelor
{
   /// <summary>
   /// The <code>nativeDeviceStatusHandler</code> instance will get responses from native implementation
   /// as a result of <code>connectWithHandler</code> of <code>DeviceManager</code> class.
   /// Hence, any connection success, faliure and additinal messages need to be handled by the application
   /// should implement the <code>DeviceStatusHandler</code> object. When this class receives responses from 
   /// native implementation, corresponding responses will be given to application.
   /// </summary>
   public class nativeDeviceStatusHandler
    {
        /// <summary>
        /// Receives every connection event forwarded from native code.
        /// </summary>
        private DeviceStatusHandler statusHandler;

        /// <summary>
        /// Delegates are held in fields so they stay alive while native code holds them.
        /// </summary>
        public DeviceManager.onDisConnectedCallbackDel delDisconnected;
        public DeviceManager.onConnectedCallbackDel delConnected;
        public DeviceManager.onErrorCallbackDel delError;

        public nativeDeviceStatusHandler(DeviceStatusHandler devStatHandler)
        {
            statusHandler = devStatHandler;

            delDisconnected = onNativeDisconnected;
            delConnected = onNativeConnected;
            delError = onNativeError;
        }

        public void onNativeConnected()
        {
            statusHandler.onConnected();
        }

        public void onNativeDisconnected()
        {
            statusHandler.onDisconnected();
        }

        /// <summary>
        /// msg is an ANSI C string owned by native code; it is copied into a managed string before
        /// use.
        /// </summary>
        public void onNativeError(IntPtr msg)
        {

            String errorMessage = Marshal.PtrToStringAnsi(msg);
            statusHandler.onError(errorMessage);
        }

        /// <summary>
        /// Lets the caller get back the application handler this wrapper forwards to.
        /// </summary>
        public DeviceStatusHandler getDevStatHandlerObject()
        {
            return statusHandler;
        }
    }
}
