using System;

namespace melmelor
{
   /// <summary>
   /// The<code>nativeSearchListener</code>
   /// instance will get responses from native implementation
   /// as a result of <code>startDiscovery</code> of the
   /// <code>DeviceManager</code>.
   /// It basically accepts the discovered device information's from the native code and give it to 
   /// the application through <code>onDeviceDiscovered</code> of <code>SearchListener</code>.
   /// </summary>

   public class nativeSearchListener
    {
        /// <summary>
        /// Gets each discovered device and the end-of-discovery notice.
        /// </summary>
        private SearchListener srchListener;
        /// <summary>
        /// Created once in the constructor and kept here so native code can call back through it.
        /// </summary>
        public DeviceManager.DeviceDiscoveredCallbackDel delDeviceDiscovered { get; private set; }

        public DeviceManager.DiscCompleteCallbackDel delDiscComplete { get; private set; }

        public nativeSearchListener(SearchListener devSrchListener)
        {
            srchListener = devSrchListener;

            delDeviceDiscovered = onNativeDeviceDiscovered;
            delDiscComplete = onNativeDiscoveryComplete;
        }

        /// <summary>
        /// Each callback builds a new Device, so the same reader found twice is reported twice.
        /// </summary>
        public void onNativeDeviceDiscovered(String deviceName, String deviceIdentifier, CommunicationType commType)
        {
            Device device = new Device(deviceName, deviceIdentifier, commType);
            srchListener.onDeviceDiscovered(device);
        }

        /// <summary>
        /// Releases this wrapper once discovery is over, so no device callbacks may come after
        /// completion.
        /// </summary>
        public void onNativeDiscoveryComplete()
        {
            srchListener.onDiscoveryComplete();
            Detach(srchListener);
        }

        /// <summary>
        /// Keeps the wrapper alive between Attach and Detach so the delegates passed to native code
        /// stay valid.
        /// </summary>
        private static ReferenceKeeper<SearchListener, nativeSearchListener> _ReferenceKeeper = new ReferenceKeeper<SearchListener, nativeSearchListener>();

        /// <summary>
        /// Returns the wrapper kept for this listener, creating it only on first use.
        /// </summary>
        public static nativeSearchListener Attach(SearchListener searchListener)
        {

                return _ReferenceKeeper.Attach(searchListener, _searchListener => new nativeSearchListener(_searchListener));
        }

        public static void Detach(SearchListener searchListener)
        {
                _ReferenceKeeper.Detach(searchListener);
        }


    }
}
